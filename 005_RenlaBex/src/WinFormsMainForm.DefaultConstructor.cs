using System.Drawing.Drawing2D;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using RenlaBex;
using CancellationToken = System.Threading.CancellationToken;
using TaskEnumerable = System.Linq.Enumerable;

namespace RenlaBex;

public sealed partial class WinFormsMainForm : ThemedForm
{
    /// <summary>
    /// Parameterless constructor that opens the form on the default data store.
    /// </summary>
    public WinFormsMainForm() : this(null)
    {
    }
}
