// Stand-in for Caliburn.Micro's View.Model attached property: on a ContentControl it finds the model's
// view by the naming rule (namespace .ViewModels. -> .Views., type name minus its "Model" suffix, trying
// the model's base types in turn), creates it, sets its DataContext to the model, tells an IViewAware
// model about it (so Screen.OnViewLoaded fires) and shows it as the control's content.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Caliburn.Micro
{
    public static class View
    {
        public static readonly DependencyProperty ModelProperty = DependencyProperty.RegisterAttached(
            "Model", typeof(object), typeof(View), new PropertyMetadata(null, OnModelChanged));

        public static object GetModel(DependencyObject d) => d.GetValue(ModelProperty);

        public static void SetModel(DependencyObject d, object value) => d.SetValue(ModelProperty, value);

        private static void OnModelChanged(DependencyObject target, DependencyPropertyChangedEventArgs e)
        {
            if (target is not ContentControl host)
                return;
            var model = e.NewValue;
            if (model == null)
            {
                host.Content = null;
                return;
            }
            var view = LocateForModel(model);
            if (view is FrameworkElement element)
                element.DataContext = model;
            if (model is IViewAware viewAware)
                viewAware.AttachView(view, null);
            host.Content = view;
        }

        /// <summary>A view the model already has is used again when nothing else shows it.</summary>
        private static UIElement LocateForModel(object model)
        {
            if (model is IViewAware viewAware && viewAware.GetView(null) is UIElement cached
                && VisualTreeHelper.GetParent(cached) == null && LogicalTreeHelper.GetParent(cached) == null)
                return cached;
            for (var type = model.GetType(); type != null && type != typeof(object); type = type.BaseType)
            {
                var name = type.FullName.Replace(".ViewModels.", ".Views.");
                if (name.EndsWith("Model"))
                    name = name.Substring(0, name.Length - "Model".Length);
                var viewType = type.Assembly.GetType(name);
                if (viewType != null && typeof(UIElement).IsAssignableFrom(viewType))
                    return (UIElement)Activator.CreateInstance(viewType);
            }
            return new TextBlock { Text = "Cannot find view for " + model.GetType() + "." };
        }
    }
}
