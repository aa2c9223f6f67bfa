/*
 * Picks the next focused control for a direction press by comparing the centers of the controls'
 * bounds. Candidates are scored by distance ahead plus weighted sideways offset, and the lowest
 * score wins.
 */
namespace LorroVel;

/// <summary>renderer-neutral bounds of one focusable control.</summary>
public readonly record struct FocusTarget(double X, double Y, double Width, double Height);

/// <summary>Chooses the closest control in the pressed direction and penalizes sideways jumps.</summary>
public static class DirectionalFocus
{
    /// <summary>
    /// Returns 0 for an empty list. If nothing lies ahead, it returns the clamped index unchanged.
    /// Any direction other than left, right or up moves down.
    /// </summary>
    public static int Move(IReadOnlyList<FocusTarget> targets, int index, string direction)
    {
        if (targets.Count == 0) 
            return 0;

        index = Math.Clamp(index, 0, targets.Count - 1);
        FocusTarget current = targets[index]; 
        bool horizontal = direction is "left" or "right";
        int sign = direction is "left" or "up" ? -1 : 1; 
        int best = index; double score = double.MaxValue;

        for (int i = 0; i < targets.Count; i++)
        {
            if (i == index) continue;
            FocusTarget target = targets[i];
            double dx = target.X + target.Width / 2 - current.X - current.Width / 2;
            double dy = target.Y + target.Height / 2 - current.Y - current.Height / 2; 
            double along = horizontal ? dx : dy; 
            double across = Math.Abs(horizontal ? dy : dx);
            // A target must lie at least one unit ahead, so controls whose centers line up with
            // the current one are skipped.
            if (along * sign < 1) continue;
            double gap = horizontal ? (target.Height + current.Height) / 2 : (target.Width + current.Width) / 2; 
            // For example, moving right with two controls 40 high gives a gap of 40. A target 100
            // ahead and 20 sideways scores 140, while one 30 ahead and 50 sideways scores 10130
            // because it is outside the row, so the first wins.
            double candidate = along * sign + across * 2 + (across >= gap ? 10000 : 0);

            if (candidate < score) 
            { 
                score = candidate; 
                best = i; 
            }
        }
        return best;
    }
}
