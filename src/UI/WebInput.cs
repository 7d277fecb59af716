/*
 * Hosts a chat input editor in a WebView2 control, loaded from an HTML string built with the theme
 * colours, and falls back to a multiline TextBox when WebView2 setup throws. The page's script
 * posts JSON messages (send, change, click, paste_img), and OnMessage turns them into the cached
 * text and the control's events. Calls into the page go through ExecScript, which queues them
 * until navigation completes; FlushPending then runs them in order. Public members check for the
 * fallback TextBox first and use it when present. InputText returns the text cached by whichever
 * editor is active.
 */
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace FentaNor.UI;

/// <summary>
/// Editor de entrada WYSIWYG para o chat: Enter envia, Shift+Enter quebra linha,
/// colar imagem repassa a imagem. Usa WebView2 com fallback para TextBox multilinha
/// se o WebView2 Runtime não estiver disponível.
/// </summary>
internal sealed class WebInput : Control
{
    WebView2? wv;
    TextBox? fallback;
    /// <summary>
    /// _ready becomes true after the page finishes navigating, or at once in fallback mode; it
    /// decides whether scripts run now or wait in _pending.
    /// </summary>
    bool _readOnly, _ready;
    /// <summary>Texto atual (contenteditable). Atualizado em tempo real pelo JS.</summary>
    string _text = "";
    /// <summary>
    /// Scripts requested before the page is ready wait here and are replayed in order by
    /// FlushPending.
    /// </summary>
    readonly List<string> _pending = [];

    public event EventHandler? EnterPressed;
    public event EventHandler? ContentClicked;
    public event Action<byte[], string>? ImagePasted;

    public WebInput()
    {
        // The wrapper itself is not selectable, so focus goes to the child editor.
        SetStyle(ControlStyles.Selectable, false);
        // Load is async void, so the constructor returns before WebView2 is ready; Load catches
        // its own failures.
        Load();
    }

    async void Load()
    {
        try
        {
            wv = new WebView2 { Dock = DockStyle.Fill };
            if (!IsDisposed)
            {
                Controls.Add(wv);
            }

            // The WebView2 user data goes under the roaming AppData folder; passing null as the
            // browser folder uses the installed runtime.
            string dataFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FentaNor", "WebView2");
            CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, dataFolder);
            // The control can be disposed while the await is pending, so each resume checks
            // IsDisposed before touching it.
            if (IsDisposed)
            {
                return;
            }

            await wv.EnsureCoreWebView2Async(env);
            if (IsDisposed)
            {
                return;
            }

            wv.CoreWebView2.Settings.IsStatusBarEnabled = false;
            wv.CoreWebView2.Settings.AreDevToolsEnabled = false;
            wv.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            wv.CoreWebView2.Settings.IsZoomControlEnabled = false;
            wv.CoreWebView2.WebMessageReceived += OnMessage;
            // Queued scripts run only after navigation, so functions like setEnabled already exist
            // in the page when they are called.
            wv.CoreWebView2.NavigationCompleted += (_, _) =>
            {
                _ready = true;
                FlushPending();
            };
            wv.CoreWebView2.NavigateToString(BuildHtml());
        }
        catch
        {
            if (!IsDisposed)
            {
                // Any failure during setup, such as a missing runtime, switches to the TextBox
                // editor.
                UseFallback();
            }
        }
    }

    void FlushPending()
    {
        foreach (string js in _pending)
        {
            // Scripts are started without awaiting, and their results are ignored.
            wv!.ExecuteScriptAsync(js);
        }

        _pending.Clear();
    }

    void OnMessage(object? _, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // WebView2 pode retornar o objeto como string (dupla codificação)
        try
        {
            // Because the page posts JSON.stringify output, the message can arrive as a JSON
            // string holding JSON, e.g. "{\"t\":\"click\"}". It is parsed twice in that case.
            using var outer = JsonDocument.Parse(e.WebMessageAsJson);
            var root = outer.RootElement;
            if (root.ValueKind == JsonValueKind.String)
            {
                using var inner = JsonDocument.Parse(root.GetString()!);
                Process(inner.RootElement);
            }
            else
            {
                Process(root);
            }
        }
        catch { /* ignora mensagens malformadas */ }

        void Process(JsonElement el)
        {
            // A message without "t" throws here, and the outer catch drops it.
            string t = el.GetProperty("t").GetString()!;
            if (t == "send")
            {
                // Trailing newlines are removed, so "hi\n\n" becomes "hi"; a missing "v" gives an
                // empty string.
                _text = (el.TryGetProperty("v", out JsonElement v) ? v.GetString() : "")?.TrimEnd('\n') ?? "";
                EnterPressed?.Invoke(this, EventArgs.Empty);
            }
            else if (t == "change")
            {
                _text = (el.TryGetProperty("v", out JsonElement v) ? v.GetString() : "")?.TrimEnd('\n') ?? "";
            }
            else if (t == "click")
            {
                ContentClicked?.Invoke(this, EventArgs.Empty);
            }
            else if (t == "paste_img")
            {
                string data = (el.TryGetProperty("data", out JsonElement d) ? d.GetString() : "") ?? "";
                string name = (el.TryGetProperty("name", out JsonElement n) ? n.GetString() : null) ?? "screenshot.png";
                // The data is a data URL such as "data:image/png;base64,AAAA"; only the part after
                // the first comma is decoded. A value with no comma is ignored.
                int comma = data.IndexOf(',');
                if (comma >= 0)
                {
                    try
                    {
                        // The empty catch swallows invalid Base64 and any exception thrown by an
                        // ImagePasted handler.
                        ImagePasted?.Invoke(Convert.FromBase64String(data[(comma + 1)..]), name);
                    }
                    catch { }
                }
            }
        }
    }

    void ExecScript(string js)
    {
        // Without a WebView (fallback mode or disposed), scripts are dropped rather than queued.
        if (wv == null || IsDisposed)
        {
            return;
        }

        if (_ready)
        {
            wv.ExecuteScriptAsync(js);
        }
        else
        {
            _pending.Add(js);
        }
    }

    void UseFallback()
    {
        if (wv != null)
        {
            Controls.Remove(wv);
            wv.Dispose();
            wv = null;
        }

        // ReadOnly = _readOnly carries over a ReadOnly value that was set before the fallback
        // existed.
        fallback = new TextBox { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None,
            BackColor = Theme.Surface, ForeColor = Theme.Text, Font = Theme.Normal,
            Multiline = true, MaxLength = 2000, ScrollBars = ScrollBars.Vertical, ReadOnly = _readOnly };
        fallback.TextChanged += (_, _) => _text = fallback.Text;
        fallback.KeyDown += (_, ke) =>
        {
            // Plain Enter sends and SuppressKeyPress keeps the newline out of the box; Shift+Enter
            // falls through and inserts a line break.
            if (ke.KeyCode == Keys.Enter && !ke.Shift)
            {
                ke.SuppressKeyPress = true;
                _text = fallback.Text;
                EnterPressed?.Invoke(this, EventArgs.Empty);
            }
        };
        Controls.Add(fallback);
        _ready = true;
    }

    public string InputText => _text;

    public bool ReadOnly
    {
        get => _readOnly;
        set
        {
            // The value is stored so that a fallback created later starts with it.
            _readOnly = value;
            if (fallback != null)
            {
                fallback.ReadOnly = value;
            }
            else
            {
                // The page function takes "enabled", so ReadOnly = true runs setEnabled(false).
                string enabled = value ? "false" : "true";
                ExecScript($"setEnabled({enabled})");
            }
        }
    }

    public void ClearInput()
    {
        // The cache is cleared here because setting innerText in the page does not fire an input
        // event, so no change message follows.
        _text = "";
        if (fallback != null) { fallback.Clear(); return; }
        ExecScript("clearText()");
    }

    public void InsertAtCursor(string text)
    {
        if (fallback != null)
        {
            // The caret moves past the inserted text; at position 3, inserting "ab" leaves it at
            // 5.
            int pos = fallback.SelectionStart;
            fallback.SelectedText = text;
            fallback.SelectionStart = pos + text.Length;
            return;
        }

        // The page's insertText dispatches an input event, so a change message later updates
        // _text.
        ExecScript($"insertText({JsStr(text)})");
    }

    /// <summary>
    /// Declared with new, so this replaces Control.Focus only when called through a WebInput
    /// reference.
    /// </summary>
    public new void Focus()
    {
        if (fallback != null) { fallback.Focus(); return; }
        // The WebView host takes focus first, then the editable div inside the page.
        wv?.Focus();
        ExecScript("focusEditor()");
    }

    /// <summary>
    /// Builds a single-quoted JS literal. Backslashes are escaped first so later escapes are not
    /// doubled, and CR is dropped, so it's + LF + x gives 'it\'s\nx'.
    /// </summary>
    static string JsStr(string s) =>
        "'" + s.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\n", "\\n").Replace("\r", "") + "'";

    // ---- HTML ----------------------------------------------------------------

    string BuildHtml()
    {
        // Writes lowercase RGB hex and ignores alpha; RGB(30, 30, 46) gives #1e1e2e.
        static string Hex(Color c) => "#" + c.R.ToString("x2") + c.G.ToString("x2") + c.B.ToString("x2");

        string surface = Hex(Theme.Surface);
        string text = Hex(Theme.Text);
        string muted = Hex(Theme.MutedText);
        string border = Hex(Theme.Border);

        // The $$ raw string keeps single braces in the CSS and JS literal, while {{name}} inserts
        // the colour values.
        return $$"""
        <!DOCTYPE html><html><head><meta charset="utf-8"><style>
        *{margin:0;padding:0;box-sizing:border-box;}
        html,body{height:100%;background:{{surface}};overflow:hidden;}
        #ed{
          width:100%;height:100%;
          padding:2px 4px;
          font-family:'Segoe UI',sans-serif;font-size:9pt;line-height:1.4;
          color:{{text}};background:{{surface}};
          border:none;outline:none;
          overflow-y:auto;word-wrap:break-word;white-space:pre-wrap;cursor:text;
        }
        #ed:empty::before{content:attr(data-ph);color:{{muted}};pointer-events:none;}
        ::-webkit-scrollbar{width:4px;}
        ::-webkit-scrollbar-thumb{background:{{border}};border-radius:2px;}
        </style></head><body>
        <div id="ed" contenteditable="true"
          data-ph="Escreva uma mensagem (Enter envia, Shift+Enter quebra linha)"></div>
        <script>
        const ed=document.getElementById('ed');
        const wv=window.chrome.webview;
        ed.addEventListener('mousedown',()=>{
          wv.postMessage(JSON.stringify({t:'click'}));
        });
        ed.addEventListener('keydown',e=>{
          if(e.key==='Enter'){
            e.preventDefault();
            if(e.shiftKey){document.execCommand('insertText',false,'\n');}
            else{wv.postMessage(JSON.stringify({t:'send',v:ed.innerText}));}
          }
        });
        ed.addEventListener('input',()=>{
          wv.postMessage(JSON.stringify({t:'change',v:ed.innerText}));
        });
        ed.addEventListener('paste',e=>{
          const items=e.clipboardData?.items??[];
          for(const item of items){
            if(item.type.startsWith('image/')){
              e.preventDefault();
              const file=item.getAsFile();
              if(!file)continue;
              const reader=new FileReader();
              reader.onload=ev=>{
                const ext=item.type==='image/png'?'png':item.type==='image/jpeg'?'jpg':'png';
                wv.postMessage(JSON.stringify({t:'paste_img',data:ev.target.result,name:'screenshot.'+ext}));
              };
              reader.readAsDataURL(file);
              return;
            }
          }
        });
        function insertText(t){
          ed.focus();
          const sel=window.getSelection();
          if(sel.rangeCount){
            const r=sel.getRangeAt(0);
            r.deleteContents();
            const n=document.createTextNode(t);
            r.insertNode(n);r.setStartAfter(n);r.collapse(true);
            sel.removeAllRanges();sel.addRange(r);
          }else{
            const r=document.createRange();
            r.selectNodeContents(ed);r.collapse(false);
            const n=document.createTextNode(t);
            r.insertNode(n);r.setStartAfter(n);r.collapse(true);
            sel.removeAllRanges();sel.addRange(r);
          }
          ed.dispatchEvent(new Event('input'));
        }
        function clearText(){ed.innerText='';}
        function setEnabled(v){ed.contentEditable=v?'true':'false';}
        function focusEditor(){ed.focus();}
        </script></body></html>
        """;
    }
}
