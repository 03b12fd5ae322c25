using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
namespace Tordadex.MsiEditor.Wpf.Controls
{
    /// <summary>
    /// Draggable adorner.
    /// </summary>
    public class DraggedAdorner : Adorner
    {
        private readonly ContentPresenter contentPresenter;
        private Point updatedMousePosition;

        /// <summary>
        /// Initializes a new instance of the <see cref="DraggedAdorner" /> class.
        /// </summary>
        /// <param name="adornedElement">The adorned element.</param>
        /// <param name="currType">Current type.</param>
        public DraggedAdorner(UIElement adornedElement, Type currType)
            : base(adornedElement)
        {
            contentPresenter = new ContentPresenter();

            // Only list box items get a preview; for any other type the presenter stays empty and
            // nothing shows.
            if (currType == typeof(ListBoxItem))
            {
                ListBoxItem item = adornedElement as ListBoxItem;

                if (item != null)
                {
                    contentPresenter.Content = item.Content;
                    contentPresenter.ContentTemplateSelector = item.ContentTemplateSelector;
                }
            }

            // At 0.7 opacity the items under the dragged preview stay visible.
            contentPresenter.Opacity = 0.7;
        }

        /// <summary>
        /// Measures the override.
        /// </summary>
        /// <param name="constraint">Size of the constraint.</param>
        /// <returns>Size.</returns>
        protected override Size MeasureOverride(Size constraint)
        {
            contentPresenter.Measure(constraint);

            return contentPresenter.DesiredSize;
        }

        /// <summary>
        /// Arranges the override.
        /// </summary>
        /// <param name="finalSize">Final size.</param>
        /// <returns>Size.</returns>
        protected override Size ArrangeOverride(Size finalSize)
        {
            contentPresenter.Arrange(new Rect(finalSize));

            return finalSize;
        }

        /// <summary>
        /// Gets the visual children.
        /// </summary>
        /// <param name="index">The index.</param>
        /// <returns>The <see cref="Visual" />.</returns>
        protected override System.Windows.Media.Visual GetVisualChild(int index)
        {
            // The index is ignored because the presenter is the only child, matching the count of
            // 1.
            return contentPresenter;
        }

        /// <summary>
        /// Gets the number of visual children.
        /// </summary>
        /// <value>The number of visual children.</value>
        protected override int VisualChildrenCount
        {
            get { return 1; }
        }

        /// <summary>
        /// Gets the desired transform.
        /// </summary>
        /// <param name="transform">The transform.</param>
        /// <returns>The <see cref="GeneralTransform" />.</returns>
        public override System.Windows.Media.GeneralTransform GetDesiredTransform(System.Windows.Media.GeneralTransform transform)
        {
            // The incoming transform is dropped, so the preview sits only at the offset last given
            // to UpdateAdornerPosition.
            var result = new System.Windows.Media.GeneralTransformGroup();
            result.Children.Add(new System.Windows.Media.TranslateTransform(updatedMousePosition.X, updatedMousePosition.Y));
            return result;
        }

        /// <summary>
        /// Updates the adorner position.
        /// </summary>
        /// <param name="elementToGetAdornerLayerFrom">The element to get adorner layer from.</param>
        /// <param name="updatedPosition">The updated position.</param>
        public void UpdateAdornerPosition(System.Windows.Media.Visual elementToGetAdornerLayerFrom, Point updatedPosition)
        {
            updatedMousePosition = updatedPosition;

            try
            {
                var layer = AdornerLayer.GetAdornerLayer(elementToGetAdornerLayerFrom);

                // The layer is null when the element has no adorner layer above it; the position
                // is then stored but not redrawn.
                if (layer != null)
                {
                    // Update makes the layer call GetDesiredTransform again; without it the
                    // preview stays at its old spot.
                    layer.Update(AdornedElement);
                }
            }
            catch
            {
            }
        }
    }
}
