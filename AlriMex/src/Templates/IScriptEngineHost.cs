/*
 * Looks up a script engine by its language name.
 */
namespace AlriMex.Templates;

public interface IScriptEngineHost {
	IScriptEngine GetScriptEngine(string language);
	}
