/*
 * Immutable value record holding four strings, a screen Type and an init-only GrupBasi flag.
 */
using System;

namespace PrileNix.Arayuz.ViewModels;

public sealed record AyarSekmesi(
    string Anahtar,
    string Ad,
    string Aciklama,
    string Grup,
    Type EkranTuru)
{
    public bool GrupBasi { get; init; }
}
