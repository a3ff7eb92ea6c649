// The host side of the R console page: the functions that RConsoleView calls
// (window.AlriMexRHost.setScript/focus/contextChartTarget) and the host channel
// ("alrimex-r-host") for the editor's state and the host's own commands.
window.AlriMexRHost = {
  post: function (action, fields) {
    var message = { channel: 'alrimex-r-host', action: action };
    for (var key in fields || {}) message[key] = fields[key];
    if (window.chrome && chrome.webview) chrome.webview.postMessage(message);
  },
  editorState: function (editor) {
    var selected = editor.value.substring(editor.selectionStart, editor.selectionEnd);
    this.post('editorState', {
      hasSelection: selected.length > 0, editable: !editor.readOnly,
      canUndo: document.queryCommandEnabled('undo'), canRedo: document.queryCommandEnabled('redo'),
      selectedText: selected
    });
  },
  setScript: function (text) { window.AlriMexRConsole.setScript(text); },
  focus: function () { window.AlriMexRConsole.focusInput(); },
  contextChartTarget: function () { return window.AlriMexRConsole.contextPlot(); },
  find: function (text) {
    var editor = document.getElementById('script');
    var at = editor.value.indexOf(text, editor.selectionEnd);
    if (at < 0) at = editor.value.indexOf(text);
    if (at >= 0) { editor.focus(); editor.setSelectionRange(at, at + text.length); }
    return at >= 0;
  }
};
document.addEventListener('keydown', function (e) {
  if (!e.ctrlKey) return;
  var action = { s: 'save', f: 'find', h: 'replace', p: 'print' }[e.key];
  if (action) { e.preventDefault(); window.AlriMexRHost.post(action); }
}, true);
