/*
 * Declares two nested enums for the main form: play-history categories (video, music) and the page
 * modes it switches between.
 */
using System.Collections.Concurrent;
using System.Drawing.Text;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace RenlaBex;

public sealed partial class WinFormsMainForm : ThemedForm
{
    private enum PlayHistoryCategory { Video, Music }
    internal enum PageMode { Home, Results, Sources, Episodes, HongguoCatalog, Ready, Search, WatchProgress, ListenProgress }
}
