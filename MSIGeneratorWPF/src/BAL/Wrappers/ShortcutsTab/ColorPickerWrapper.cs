using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace MSIGeneratorWPF.BAL.Wrappers.ShortcutsTab
{
    /// <summary>
    /// The tile background colour choice (ColorPicker): the named colours, the chosen one, OnColorChange when the user picks one.
    /// </summary>
    public class ColorPickerWrapper : BasicWrapper
    {
        private string selectedColor;

        public event Action<string> OnColorChange;

        public List<string> Colors { get; } = typeof(System.Drawing.Color).GetProperties(BindingFlags.Public | BindingFlags.Static)
            .Where(p => p.PropertyType == typeof(System.Drawing.Color)).Select(p => p.Name).ToList();

        public string SelectedColor
        {
            get { return selectedColor; }
            set
            {
                SetColor(value);
                OnColorChange?.Invoke(value);
            }
        }

        /// <summary>Shows the colour without raising OnColorChange.</summary>
        public void SetColor(string color)
        {
            selectedColor = color;
            OnPropertyChanged(nameof(SelectedColor));
        }
    }
}
