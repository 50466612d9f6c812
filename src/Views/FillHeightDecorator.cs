using System.Windows;
using System.Windows.Controls;

namespace InterviewCopilot.Views;

// Hands the arranged height down to the child while reporting no desired height,
// so the child fills the space it is given instead of growing the layout.
public sealed class FillHeightDecorator : Decorator
{
    private double _arrangedHeight;
    protected override Size MeasureOverride(Size constraint)
    {
        if (Child is null)
        {
            return default;
        }
        // Before the first arrange, _arrangedHeight is 0, so the child is first measured at zero
        // height.
        Child.Measure(new Size(constraint.Width, Math.Min(constraint.Height, _arrangedHeight)));
        var desired = Child.DesiredSize;
        return new Size(desired.Width, 0);
    }
    protected override Size ArrangeOverride(Size arrangeSize)
    {
        if (Child is null)
        {
            return arrangeSize;
        }
        _arrangedHeight = arrangeSize.Height;
        // Re-measure at the full height, since the last measure may have been capped lower.
        Child.Measure(arrangeSize);
        Child.Arrange(new Rect(arrangeSize));
        return arrangeSize;
    }
}
