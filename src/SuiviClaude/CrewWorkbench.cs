/*
 * Declares two immutable records whose instances compare by value.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Text.Json;
using System.Text.Json.Nodes;
using Whisper.net;

namespace SuiviClaude;

/// <summary>
/// Groups display text and colour with a model, budget, step count and instruction.
/// </summary>
internal sealed record Cran(string Nom, string Icone, string Resume, string Detail, Color Couleur, string Modele, double Budget, int Etapes, string Consigne);

/// <summary>
/// Holds a per-session dollar amount and a monthly price.
/// </summary>
internal sealed record Formule(string Cle, string Nom, double DollarsParSession, double PrixMois);
