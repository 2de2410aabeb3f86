/*
 * Holds one device entry as an immutable record: its id, label, phone, platform, enabled and
 * online flags, and remaining time in days and as text.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;

namespace RenlaBex
{
    public sealed record SecondaryDevice(string Id, string Label, string Phone, string Platform, bool Enabled, bool Online, int RemainingDays, string RemainingText);
}
