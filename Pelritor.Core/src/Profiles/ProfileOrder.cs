/*
 * Finds and moves a profile one step within an ordered list, where a step passes over profiles of
 * the other kind (fallback or not) and, when a filter is given, over profiles the filter hides.
 * Move asks Neighbor for the profile to swap with, then looks up both positions by reference, so
 * the list must hold the very instances passed in.
 */
using Pelritor.Core.Formats;

namespace Pelritor.Core.Profiles;

/// <summary>Where a profile sits among the profiles, and how to move it one step up or down.</summary>
public static class ProfileOrder
{
    /// <summary>The nearest profile in the given direction the profile may swap with: one of the same kind (fallback or not)
    /// and, when a filter is given, one it shows.</summary>
    public static ToolbarProfile? Neighbor(
        IReadOnlyList<ToolbarProfile> profiles, ToolbarProfile profile, int direction, Func<ToolbarProfile, bool>? shown = null)
    {
        var index = IndexOf(profiles, profile);
        if (index < 0 || direction == 0)
        {
            return null;
        }
        // Math.Sign makes any positive direction one step down the list and any negative one step
        // up, so a direction of 3 still looks at the next index first.
        for (var other = index + Math.Sign(direction); other >= 0 && other < profiles.Count; other += Math.Sign(direction))
        {
            var candidate = profiles[other];
            if (candidate.IsFallback == profile.IsFallback && (shown is null || shown(candidate)))
            {
                return candidate;
            }
        }
        return null;
    }

    /// <summary>Moves the profile into its neighbor's place; gives where it was and where it went, or null when it cannot move.</summary>
    public static (int From, int To)? Move(
        List<ToolbarProfile> profiles, ToolbarProfile profile, int direction, Func<ToolbarProfile, bool>? shown = null)
    {
        var neighbor = Neighbor(profiles, profile, direction, shown);
        if (neighbor is null)
        {
            return null;
        }
        var from = IndexOf(profiles, profile);
        var to = IndexOf(profiles, neighbor);
        // Removing first and then inserting at the neighbor's old index puts the profile just past
        // it. Moving A down in [A, B, C] with B hidden gives from 0 and to 2, and the list becomes
        // [B, C, A].
        profiles.RemoveAt(from);
        profiles.Insert(to, profile);
        return (from, to);
    }

    private static int IndexOf(IReadOnlyList<ToolbarProfile> profiles, ToolbarProfile profile)
    {
        for (var index = 0; index < profiles.Count; index++)
        {
            if (ReferenceEquals(profiles[index], profile))
            {
                return index;
            }
        }
        return -1;
    }
}
