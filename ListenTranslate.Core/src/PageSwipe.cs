/*
 * Computes a paging drag's damped offset and, on release, how many pages to move. Forward turns
 * screen movement into page direction for both reading orders.
 */
namespace ListenTranslate.Core;

/// <summary>分页滑动的阻力和翻页判定。</summary>
public readonly record struct PageSwipe(int Index, int Count, bool RightToLeft = false, bool Locked = false)
{
    /// <summary>
    /// In left-to-right layouts a leftward (negative) drag means the next page.
    /// </summary>
    double Forward(double moved) => RightToLeft ? moved : -moved;

    /// <summary>横向阻力：到达边缘后越拉越慢，上限约 12% 宽度。</summary>
    public double Resisted(double value, double width)
    {
        var pushing = Forward(value);
        if ((Locked || pushing > 0 && Index >= Count - 1 || pushing < 0 && Index <= 0) && Math.Abs(value) >= 1)
        {
            var cap = width * 0.12;
            // Approaches cap without reaching it: width 1000 gives a cap of 120, so a 600 drag
            // shows as 88.
            return Math.Sign(value) * cap * (1 - 1 / (Math.Abs(value) / cap * 0.55 + 1));
        }
        return value;
    }

    /// <summary>松手后滑动了多少页：超过宽度 22% 才翻页，正数下一页，负数上一页，零回弹。</summary>
    public int Step(double moved, double width)
    {
        if (Locked) return 0;
        var forward = Forward(moved);
        var threshold = width * 0.22;
        if (forward > threshold && Index < Count - 1) return 1;
        if (forward < -threshold && Index > 0) return -1;
        return 0;
    }
}
