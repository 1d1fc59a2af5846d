using System.Drawing;

// .NET Framework 4.8 and Mono lack these members of newer frameworks, which the files use.
namespace System.Runtime.CompilerServices
{
    internal static class IsExternalInit{}
}

namespace System.Windows.Forms
{
    public enum HighDpiMode{DpiUnaware,SystemAware,PerMonitor,PerMonitorV2,DpiUnawareGdiScaled}

    public static class NetFrameworkCompat
    {
        extension(Application)
        {
            // DPI awareness comes from the manifest on net48, so nothing changes here.
            public static bool SetHighDpiMode(HighDpiMode mode)=>false;
        }
        extension(TextBox box)
        {
            // The hint is a grey label inside the box, shown only while the box is empty.
            public string PlaceholderText
            {
                get=>box.Controls.OfType<Label>().FirstOrDefault()?.Text??"";
                set{
                    var hint=box.Controls.OfType<Label>().FirstOrDefault();
                    if(hint==null){
                        hint=new Label{Dock=DockStyle.Fill,ForeColor=Color.Gray,BackColor=Color.Transparent,Cursor=Cursors.IBeam};
                        hint.Click+=(_,_)=>box.Focus();
                        box.TextChanged+=(_,_)=>hint.Visible=box.TextLength==0;
                        box.Controls.Add(hint);
                    }
                    hint.Text=value;
                }
            }
        }
    }
}
