using System;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;

namespace SuiviClaude;

/// <summary>
/// Une action proposée : un titre court, une description, une teinte,
/// et <see cref="Consigne"/> qui fournit le texte de la consigne.
/// </summary>
internal sealed record Suggestion(
    string Titre,
    string Description,
    Color Teinte,
    Func<string> Consigne,
    bool Recommandee = false);
