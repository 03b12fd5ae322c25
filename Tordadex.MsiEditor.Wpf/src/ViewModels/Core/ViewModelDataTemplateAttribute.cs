using System;
using System.Linq;
using System.Windows;

namespace Tordadex.MsiEditor.Wpf.ViewModels.Core
{
    /// <summary>
    /// Put on a view: names the view model it shows. The windows that show view models as content
    /// turn each pair into a DataTemplate (RegisterTemplates).
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ViewModelDataTemplateAttribute : Attribute
    {
        public ViewModelDataTemplateAttribute(Type viewModelType)
        {
            ViewModelType = viewModelType;
        }

        public Type ViewModelType { get; }

        /// <summary>
        /// Adds a DataTemplate for every view marked with this attribute in the loaded assemblies.
        /// </summary>
        public static void RegisterTemplates(ResourceDictionary resources)
        {
            foreach (var view in AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic)
                         .SelectMany(a => { try { return a.GetTypes(); } catch (System.Reflection.ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); } }))
            {
                foreach (ViewModelDataTemplateAttribute attribute in view.GetCustomAttributes(typeof(ViewModelDataTemplateAttribute), false))
                {
                    var key = new DataTemplateKey(attribute.ViewModelType);
                    if (!resources.Contains(key))
                        resources.Add(key, new DataTemplate(attribute.ViewModelType) { VisualTree = new FrameworkElementFactory(view) });
                }
            }
        }
    }
}
