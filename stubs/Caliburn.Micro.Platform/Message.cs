// Stand-in for Caliburn.Micro's Message.Attach attached property (action messages). It reads
// "[Event Click] = [Action Login]", the short form "Login" (Click, or SelectionChanged on a list) and
// several messages separated by ';'. Arguments may be $dataContext, $eventArgs or literals. The
// method is looked up on the element's DataContext and then up the element tree; a Can<Method> property
// on that target enables and disables the element, following its change notifications.
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Caliburn.Micro
{
    public static class Message
    {
        public static readonly DependencyProperty AttachProperty = DependencyProperty.RegisterAttached(
            "Attach", typeof(string), typeof(Message), new PropertyMetadata(null, OnAttachChanged));

        public static string GetAttach(DependencyObject d) => (string)d.GetValue(AttachProperty);

        public static void SetAttach(DependencyObject d, string value) => d.SetValue(AttachProperty, value);

        private static readonly Regex Long = new(@"^\[\s*Event\s+(\w+)\s*\]\s*=\s*\[\s*Action\s+(.+)\]$");
        private static readonly Regex Call = new(@"^(\w+)\s*(?:\((.*)\))?$");

        private static void OnAttachChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
        {
            foreach (var text in ((string)e.NewValue ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var m = Long.Match(text);
                var call = Call.Match(m.Success ? m.Groups[2].Value.Trim() : text);
                if (!call.Success)
                    throw new FormatException("Cannot read the action message '" + text + "'.");
                var args = call.Groups[2].Value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                new ActionMessage(element, m.Success ? m.Groups[1].Value : DefaultEvent(element), call.Groups[1].Value, args);
            }
        }

        /// <summary>
        /// Every element that is not a Selector gets Click here, while Caliburn.Micro takes the
        /// default event from its per-type element conventions, such as TextChanged for a TextBox.
        /// </summary>
        private static string DefaultEvent(DependencyObject element) => element is Selector ? "SelectionChanged" : "Click";

        private sealed class ActionMessage
        {
            private readonly DependencyObject element;
            private readonly string methodName;
            private readonly string[] args;
            private INotifyPropertyChanged guardTarget;

            public ActionMessage(DependencyObject element, string eventName, string methodName, string[] args)
            {
                this.element = element;
                this.methodName = methodName;
                this.args = args;
                var ev = element.GetType().GetEvent(eventName)
                    ?? throw new ArgumentException("No event " + eventName + " on " + element.GetType() + ".");
                ev.AddEventHandler(element, Delegate.CreateDelegate(ev.EventHandlerType, this, GetType().GetMethod(nameof(Invoke))));
                if (element is FrameworkElement fe)
                {
                    fe.DataContextChanged += (s, e) => UpdateGuard();
                    fe.Loaded += (s, e) => UpdateGuard();
                    fe.Unloaded += (s, e) => WatchGuard(null);
                }
            }

            public void Invoke(object sender, EventArgs e)
            {
                var target = FindTarget(out var method)
                    ?? throw new InvalidOperationException("No target found for method " + methodName + ".");
                var parameters = method.GetParameters();
                var values = new object[parameters.Length];
                for (int i = 0; i < parameters.Length; i++)
                    values[i] = i < args.Length ? Coerce(Resolve(args[i], sender, e), parameters[i].ParameterType)
                        : parameters[i].HasDefaultValue ? parameters[i].DefaultValue : null;
                // The method's return value is dropped, unlike Caliburn.Micro, which runs a
                // returned IResult or IEnumerable<IResult> as a coroutine.
                method.Invoke(target, values);
            }

            /// <summary>
            /// Only $dataContext and $eventArgs are special in this stub. Any other argument,
            /// including Caliburn.Micro's other special values such as $source or an element name
            /// it would bind to, is passed as its text with quotes trimmed.
            /// </summary>
            private object Resolve(string arg, object sender, EventArgs e) => arg.ToLowerInvariant() switch
            {
                "$datacontext" => element.GetValue(FrameworkElement.DataContextProperty),
                "$eventargs" => e,
                _ => arg.Trim('\'', '"'),
            };

            private static object Coerce(object value, Type type)
            {
                if (value == null || type.IsInstanceOfType(value))
                    return value;
                if (value is string text)
                    return TypeDescriptor.GetConverter(type).ConvertFromInvariantString(text);
                return Convert.ChangeType(value, type);
            }

            /// <summary>The first DataContext, from the element up, that has the method.</summary>
            private object FindTarget(out MethodInfo method)
            {
                for (var d = element; d != null; d = Parent(d))
                {
                    var context = d.GetValue(FrameworkElement.DataContextProperty);
                    method = context?.GetType().GetMethods().Where(mi => mi.Name == methodName)
                        .OrderBy(mi => mi.GetParameters().Length == args.Length ? 0 : 1).FirstOrDefault();
                    if (method != null)
                        return context;
                }
                method = null;
                return null;
            }

            private static DependencyObject Parent(DependencyObject d) => d switch
            {
                FrameworkElement { Parent: not null } fe => fe.Parent,
                FrameworkContentElement fce => fce.Parent,
                Visual => VisualTreeHelper.GetParent(d),
                _ => null,
            };

            private void UpdateGuard()
            {
                var target = FindTarget(out _);
                // Only a bool property counts as a guard here, while Caliburn.Micro also accepts a
                // Can<Method> method.
                var guard = target?.GetType().GetProperty("Can" + methodName);
                if (guard == null || guard.PropertyType != typeof(bool) || element is not UIElement ui)
                {
                    WatchGuard(null);
                    return;
                }
                ui.IsEnabled = (bool)guard.GetValue(target);
                WatchGuard(target as INotifyPropertyChanged);
            }

            private void WatchGuard(INotifyPropertyChanged target)
            {
                if (guardTarget != null)
                    guardTarget.PropertyChanged -= OnGuardChanged;
                guardTarget = target;
                if (guardTarget != null)
                    guardTarget.PropertyChanged += OnGuardChanged;
            }

            private void OnGuardChanged(object sender, PropertyChangedEventArgs e)
            {
                if (!string.IsNullOrEmpty(e.PropertyName) && e.PropertyName != "Can" + methodName)
                    return;
                if (element.Dispatcher.CheckAccess())
                    UpdateGuard();
                else
                    element.Dispatcher.BeginInvoke(UpdateGuard);
            }
        }
    }
}
