/*
 * Label that, after each size allocation, raises AllocatedEvent with its new size and its parent's
 * size, letting subscribers react to the actual layout.
 */
using Xamarin.Forms;

namespace PriviRo.Controls
{
    public class BestFitLabel : Label
    {
        public delegate void LabelEvent(double w, double h, double parentW, double parentH);
        public event LabelEvent AllocatedEvent;
        public BestFitLabel()
        {
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            // When the parent is not a Layout<View> (or there is none), -1 is passed for both
            // parent dimensions.
            AllocatedEvent?.Invoke(width, height, (Parent as Layout<View>)?.Width ?? -1, (Parent as Layout<View>)?.Height ?? -1);
        }

    }
}
