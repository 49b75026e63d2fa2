/*
 * Defines DataPipe, a Freezable with two object properties, in which the property-changed callback
 * of Source writes each new value into Target. Binding Source to a read-only property and Target
 * to a view model property carries the value across, with no code in the view. Freezable requires
 * CreateInstanceCore, which the class supplies.
 */
using System.Windows;

namespace EncFSBrowser.CoreUI.AttachedProperties.DataPiping
{
    /// <summary>
    /// Copies Source into Target whenever Source changes, so a read-only property such as
    /// TreeView.SelectedItem can be pushed into a view model. The pipes of an element are set
    /// through the attached DataPipes property.
    /// </summary>
    public class DataPipe : Freezable
    {
        /// <summary>
        /// The attached collection defaults to null, so an element has no pipes until a collection
        /// is set.
        /// </summary>
        public static readonly DependencyProperty DataPipesProperty =
            DependencyProperty.RegisterAttached("DataPipes", typeof(DataPipeCollection), typeof(DataPipe), new UIPropertyMetadata(null));

        public static void SetDataPipes(DependencyObject element, DataPipeCollection value)
        {
            element.SetValue(DataPipesProperty, value);
        }

        public static DataPipeCollection GetDataPipes(DependencyObject element)
        {
            return (DataPipeCollection)element.GetValue(DataPipesProperty);
        }

        public static readonly DependencyProperty SourceProperty =
            DependencyProperty.Register("Source", typeof(object), typeof(DataPipe), new FrameworkPropertyMetadata(null, OnSourceChanged));

        public object Source
        {
            get { return GetValue(SourceProperty); }
            set { SetValue(SourceProperty, value); }
        }

        /// <summary>
        /// Runs only when Source changes value, so a value set directly on Target is overwritten at
        /// the next change of Source.
        /// </summary>
        private static void OnSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((DataPipe)d).Target = e.NewValue;
        }

        public static readonly DependencyProperty TargetProperty =
            DependencyProperty.Register("Target", typeof(object), typeof(DataPipe), new FrameworkPropertyMetadata(null));

        public object Target
        {
            get { return GetValue(TargetProperty); }
            set { SetValue(TargetProperty, value); }
        }

        /// <summary>
        /// Freezable calls this when it needs a new instance, for example when the pipe is cloned.
        /// </summary>
        protected override Freezable CreateInstanceCore()
        {
            return new DataPipe();
        }
    }
}
