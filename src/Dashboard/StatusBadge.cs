using System;
using System.Drawing;
using System.Windows.Forms;
using App.Planning;

namespace Dashboard;

/// <summary>
/// Petit bouton d'état de la barre du haut (connexion des IA, mise à jour disponible) :
/// <see cref="ShowAlert()"/> le met en alerte, <see cref="ClearAlert()"/> le remet au calme, et
/// <see cref="ShowMessage"/> l'affiche avec un texte (le numéro d'une version annoncée).
/// </summary>
internal sealed class StatusBadge : Button
{
    private bool alerte;

    public StatusBadge()
    {
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        MinimumSize = new Size(30, 30);
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        BackColor = Palette2.Barre;
        ForeColor = Palette2.TexteDiscret;
        Cursor = Cursors.Hand;
        TabStop = false;
        Text = "●";
    }

    /// <summary>Met le bouton en alerte (orange) et le rend visible.</summary>
    public void ShowAlert()
    {
        alerte = true;
        ForeColor = Palette2.Orange;
        Visible = true;
    }

    /// <summary>Retire l'alerte : le bouton reprend sa couleur discrète.</summary>
    public void ClearAlert()
    {
        alerte = false;
        ForeColor = Palette2.TexteDiscret;
    }

    /// <summary>Affiche le bouton en vert avec ce texte.</summary>
    public void ShowMessage(string texte)
    {
        Text = texte;
        ForeColor = alerte ? Palette2.Orange : Palette2.Vert;
        Visible = true;
    }
}
