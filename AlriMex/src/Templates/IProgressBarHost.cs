/*
 * Starts a progress bar for a described operation. The display argument defaults to true.
 */
namespace AlriMex.Templates;

public interface IProgressBarHost {
	IProgressBar StartProgress(string operationDescription, bool provideProgress, bool display = true);
	}
