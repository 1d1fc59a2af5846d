// Stand-in for Microsoft.Web.WebView2 off Windows, where its runtime (a browser) does not exist.
// It has only the members MainForm calls: it loads the mapped page file and shows which one it
// loaded, writes the document-created scripts to standard output, takes each line of standard
// input as one message from the page and writes each posted message as one line of output.
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind{Deny,Allow,DenyCors}

    public sealed class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder=null,string? userDataFolder=null)=>Task.FromResult(new CoreWebView2Environment());
    }

    public sealed class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; }=true;
        public bool IsStatusBarEnabled { get; set; }=true;
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public CoreWebView2WebMessageReceivedEventArgs(string json){WebMessageAsJson=json;}
        public string WebMessageAsJson { get; }
    }

    public sealed class CoreWebView2
    {
        private readonly Control _host;
        private readonly Dictionary<string,string> _folders=new(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> _scripts=new();
        private int _unanswered;
        private bool _inputEnded;
        public CoreWebView2Settings Settings { get; }=new();
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;

        internal CoreWebView2(Control host){_host=host;}

        public void SetVirtualHostNameToFolderMapping(string hostName,string folderPath,CoreWebView2HostResourceAccessKind accessKind)=>_folders[hostName]=folderPath;
        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            _scripts.Add(javaScript);
            return Task.FromResult(_scripts.Count.ToString());
        }
        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            Console.Out.WriteLine(webMessageAsJson);Console.Out.Flush();
            _unanswered--;CloseWhenDone();
        }

        /// <summary>
        /// Returns what the page shows: its title, or the error a browser shows for a missing file.
        /// </summary>
        internal string Navigate(Uri uri)
        {
            var file=_folders.TryGetValue(uri.Host,out var folder) ? Path.Combine(folder,Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/')) : null;
            if(file==null||!File.Exists(file))return $"No se puede acceder a {uri}\r\nERR_FILE_NOT_FOUND";
            foreach(var script in _scripts){Console.Out.WriteLine(script);}
            Console.Out.Flush();
            new Thread(ReadMessages){IsBackground=true}.Start();
            var title=Regex.Match(File.ReadAllText(file),"<title>(.*?)</title>",RegexOptions.IgnoreCase|RegexOptions.Singleline).Groups[1].Value;
            return $"{title}\r\n{uri}";
        }
        private void ReadMessages()
        {
            string? line;
            while((line=Console.In.ReadLine())!=null){
                if(line.Trim().Length==0)continue;
                var json=line;
                _host.BeginInvoke(new Action(()=>{_unanswered++;WebMessageReceived?.Invoke(this,new CoreWebView2WebMessageReceivedEventArgs(json));}));
            }
            _host.BeginInvoke(new Action(()=>{_inputEnded=true;CloseWhenDone();}));
        }
        // At the end of input the form closes once every message has had its reply.
        private void CloseWhenDone()
        {
            if(_inputEnded&&_unanswered<=0)_host.FindForm()?.Close();
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private Uri? _source;
        public CoreWebView2 CoreWebView2 { get; private set; }=null!;

        public WebView2(){BackColor=Color.White;Font=new Font(FontFamily.GenericSansSerif,14);}

        public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment=null)
        {
            CoreWebView2??=new CoreWebView2(this);
            return Task.CompletedTask;
        }
        public Uri? Source
        {
            get=>_source;
            set{_source=value;if(value!=null){Text=CoreWebView2.Navigate(value);Invalidate();}}
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            TextRenderer.DrawText(e.Graphics,Text,Font,ClientRectangle,ForeColor,TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter|TextFormatFlags.WordBreak);
        }
    }
}
