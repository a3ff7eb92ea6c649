/*
 * Disposable progress indicator that is updated with a completion fraction and then finished
 * explicitly.
 */
using System;

namespace AlriMex.Templates;

public interface IProgressBar : IDisposable {
	void Finish();
	bool Update(double fractionComplete);
 }
