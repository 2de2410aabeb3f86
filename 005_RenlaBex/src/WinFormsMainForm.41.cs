using System.Collections.Concurrent;
using System.Drawing.Text;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace RenlaBex;

public sealed partial class WinFormsMainForm : ThemedForm
{
    /// <summary>
    /// Kept separate so video and music history are listed apart.
    /// </summary>
    private enum PlayHistoryCategory { Video, Music }
    private enum PageMode { Ready, Home, Search, Results, Sources, Episodes, HongguoCatalog, WatchProgress, ListenProgress }
}
