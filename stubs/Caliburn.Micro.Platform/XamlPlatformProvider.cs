// Stand-in for Caliburn.Micro's WPF platform provider (Caliburn.Micro.XamlPlatformProvider): runs
// Execute.OnUIThread and property-change notifications on the WPF dispatcher, and tells Screen when its
// view is first loaded and next laid out. Create it on the UI thread and set it as PlatformProvider.Current.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

[assembly: System.Windows.Markup.XmlnsDefinition("http://www.caliburnproject.org", "Caliburn.Micro")]

namespace Caliburn.Micro
{
    public class XamlPlatformProvider : IPlatformProvider
    {
        private readonly Dispatcher dispatcher = Dispatcher.CurrentDispatcher;

        public bool InDesignMode => DesignerProperties.GetIsInDesignMode(new DependencyObject());

        public bool PropertyChangeNotificationsOnUIThread => true;

        public void BeginOnUIThread(Action action) => dispatcher.BeginInvoke(action);

        public Task OnUIThreadAsync(Func<Task> action) => dispatcher.InvokeAsync(action).Task.Unwrap();

        public void OnUIThread(Action action)
        {
            if (dispatcher.CheckAccess())
                action();
            else
                dispatcher.Invoke(action);
        }

        public object GetFirstNonGeneratedView(object view) => view;

        public void ExecuteOnFirstLoad(object view, Action<object> handler)
        {
            if (view is not FrameworkElement element)
                return;
            if (element.IsLoaded)
            {
                handler(element);
                return;
            }
            RoutedEventHandler loaded = null;
            loaded = (s, e) => { element.Loaded -= loaded; handler(element); };
            element.Loaded += loaded;
        }

        public void ExecuteOnLayoutUpdated(object view, Action<object> handler)
        {
            if (view is not FrameworkElement element)
                return;
            EventHandler updated = null;
            updated = (s, e) => { element.LayoutUpdated -= updated; handler(element); };
            element.LayoutUpdated += updated;
        }

        /// <summary>Closes the window that shows the view model, if there is one.</summary>
        public Func<CancellationToken, Task> GetViewCloseAction(object viewModel, ICollection<object> views, bool? dialogResult)
        {
            return ct =>
            {
                var window = views.OfType<DependencyObject>().Select(v => v as Window ?? Window.GetWindow(v)).FirstOrDefault(w => w != null);
                window?.Close();
                return Task.CompletedTask;
            };
        }
    }
}
