using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.XamlIl.Runtime;

namespace EvnoNo.App.CompiledAvaloniaXaml
{
    /// <summary>
    /// The service provider that view code built in C# (HomeView.5) hands to markup extensions:
    /// the element being built, the property being set, the parents around it and the root.
    /// </summary>
    static class XamlIlContext
    {
        public sealed class Context<TTarget> : IServiceProvider, IProvideValueTarget, IRootObjectProvider,
            IAvaloniaXamlIlParentStackProvider
        {
            private readonly IServiceProvider? _parent;
            private readonly List<object> _parents = new();

            public Context(IServiceProvider? parent) => _parent = parent;

            /// <summary>The root of what is being built, for lookups that climb to it.</summary>
            public object? IntermediateRoot { get; set; }

            /// <summary>The property a markup extension is providing a value for, or null.</summary>
            public object? ProvideTargetProperty { get; set; }

            public void PushParent(object parent) => _parents.Add(parent);

            public void PopParent() => _parents.RemoveAt(_parents.Count - 1);

            public object TargetObject => _parents.Count > 0 ? _parents[^1] : IntermediateRoot!;

            public object TargetProperty => ProvideTargetProperty!;

            public object RootObject => IntermediateRoot!;

            public object IntermediateRootObject => IntermediateRoot!;

            /// <summary>Innermost parent first.</summary>
            public IEnumerable<object> Parents => Enumerable.Reverse(_parents);

            public object? GetService(Type serviceType) =>
                serviceType.IsInstanceOfType(this) ? this : _parent?.GetService(serviceType);
        }
    }

    /// <summary>Setters for values that may be a binding (bound) or a plain value (set once).</summary>
    static class XamlDynamicSetters
    {
        public static void djw(TextBlock target, object value) => Apply(target, TextBlock.TextProperty, value);

        public static void dju(ContentControl target, object value) => Apply(target, ContentControl.ContentProperty, value);

        private static void Apply(AvaloniaObject target, AvaloniaProperty property, object value)
        {
            if (value is Avalonia.Data.BindingBase binding)
                target.Bind(property, binding);
            else
                target.SetValue(property, value);
        }
    }
}
