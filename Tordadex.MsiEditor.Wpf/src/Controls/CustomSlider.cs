/*
 * Extends the WPF Slider with three string dependency properties: a tooltip text and text labels
 * for the minimum and maximum ends. Bindings and control templates can read them, each defaults to
 * null, and none changes how the slider moves or clamps its value.
 */
using System.Windows;
using System.Windows.Controls;

namespace Tordadex.MsiEditor.Wpf.Controls {
    public class CustomSlider : Slider {
        /// <summary>
        /// Identifies the TooltipText dependency property.
        /// </summary>
        public static readonly DependencyProperty TooltipTextProperty = DependencyProperty.Register( "TooltipText",
            typeof( string ), typeof( CustomSlider ), new PropertyMetadata( null ) );

        /// <summary>
        /// WPF bindings and styles call GetValue and SetValue on the dependency property directly,
        /// so any logic added to this wrapper would be bypassed by them.
        /// </summary>
        public string TooltipText {
            get => ( string )GetValue( TooltipTextProperty );
            set => SetValue( TooltipTextProperty, value );
        }

        /// <summary>
        /// Identifies the MinValueText dependency property.
        /// </summary>
        public static readonly DependencyProperty MinValueTextProperty = DependencyProperty.Register( "MinValueText",
            typeof( string ), typeof( CustomSlider ), new PropertyMetadata( null ) );

        /// <summary>
        /// Holds only label text; it is not tied to Minimum.
        /// </summary>
        public string MinValueText {
            get => ( string )GetValue( MinValueTextProperty );
            set => SetValue( MinValueTextProperty, value );
        }

        /// <summary>
        /// Identifies the MaxValueText dependency property.
        /// </summary>
        public static readonly DependencyProperty MaxValueTextProperty = DependencyProperty.Register( "MaxValueText", 
            typeof( string ), typeof( CustomSlider ), new PropertyMetadata( null ) );
        
        /// <summary>
        /// Holds only label text; it is not tied to Maximum.
        /// </summary>
        public string MaxValueText {
            get => ( string )GetValue( MaxValueTextProperty );
            set => SetValue( MaxValueTextProperty, value );
        }
    }
}
