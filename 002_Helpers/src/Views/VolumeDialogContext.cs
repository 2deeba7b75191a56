using System;

namespace VallaTix.Views;

/// <summary>
/// What a <see cref="VolumeDialog"/> works on: the item whose own (custom) volume it edits,
/// and the caller's mute state and refresh, as delegates of the player that opened it.
/// </summary>
public sealed class VolumeDialogContext
{
    /// <summary>Path (or web address) of the playing item; null when nothing plays.</summary>
    public string? ItemPath { get; set; }

    /// <summary>Title shown at the top of the dialog.</summary>
    public string? ItemTitle { get; set; }

    /// <summary>Reads the player's mute state.</summary>
    public Func<bool>? IsMuted { get; set; }

    /// <summary>Mutes or unmutes the player; used when a slider moves while muted.</summary>
    public Action<bool>? SetMuted { get; set; }

    /// <summary>Flips the player's mute state; preferred over <see cref="SetMuted"/> by the mute button.</summary>
    public Action? ToggleMute { get; set; }

    /// <summary>Called after the app or item volume changed, so the player applies it and redraws.</summary>
    public Action? OnChanged { get; set; }
}
