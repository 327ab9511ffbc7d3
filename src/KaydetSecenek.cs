/*
 * Holds two init-only switches for a save call, plus three shared ready-made presets.
 */
using System.Text.Json;
using System.Data.Common;
using System.Linq.Expressions;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;

namespace ALMERO.Veri;

public sealed class KaydetSecenek
{
    public bool Sessiz { get; init; }
    /// <summary>
    /// Defaults to true, so of the presets only DenetimsizSecenek turns it off.
    /// </summary>
    public bool Denetim { get; init; } = true;

    public static readonly KaydetSecenek Varsayilan = new();
    public static readonly KaydetSecenek SessizSecenek = new() { Sessiz = true };
    public static readonly KaydetSecenek DenetimsizSecenek = new() { Denetim = false };
}
