// Stand-in for the Prism 8 package (Prism.Core / Prism.DryIoc, not served here): a small container behind Prism's container interfaces.
using System.Reflection;
using Prism.Mvvm;
using Prism.Services.Dialogs;

namespace Prism.Ioc
{
    public interface IContainerProvider
    {
        object Resolve(Type type);

        object Resolve(Type type, string name);
    }

    public interface IContainerRegistry
    {
        IContainerRegistry RegisterSingleton(Type from, Type to);

        IContainerRegistry RegisterSingleton(Type type, Func<IContainerProvider, object> factoryMethod);

        IContainerRegistry Register(Type from, Type to);

        IContainerRegistry Register(Type from, Type to, string name);
    }

    public interface IContainerExtension : IContainerProvider, IContainerRegistry
    {
    }

    public static class ContainerLocator
    {
        private static Func<IContainerExtension>? factory;
        private static IContainerExtension? current;

        public static IContainerExtension Current => current ??= factory?.Invoke()!;

        public static IContainerProvider Container => Current;

        public static void SetContainerExtension(Func<IContainerExtension> factory)
        {
            ContainerLocator.factory = factory;
        }
    }

    /// <summary>
    /// Registrations by type and name. An unregistered concrete type is built from its longest
    /// public constructor, each parameter resolved in turn.
    /// </summary>
    public sealed class ContainerExtension : IContainerExtension
    {
        private readonly Dictionary<(Type, string), Func<object>> registrations = new();

        public IContainerRegistry RegisterSingleton(Type from, Type to)
        {
            var instance = new Lazy<object>(() => Create(to));
            return Add(from, "", () => instance.Value);
        }

        public IContainerRegistry RegisterSingleton(Type type, Func<IContainerProvider, object> factoryMethod)
        {
            var instance = new Lazy<object>(() => factoryMethod(this));
            return Add(type, "", () => instance.Value);
        }

        public IContainerRegistry Register(Type from, Type to) => Add(from, "", () => Create(to));

        public IContainerRegistry Register(Type from, Type to, string name) => Add(from, name, () => Create(to));

        public object Resolve(Type type) => Resolve(type, "");

        public object Resolve(Type type, string name)
        {
            Func<object>? factory;
            lock (registrations)
            {
                registrations.TryGetValue((type, name ?? ""), out factory);
            }
            if (factory != null)
            {
                return factory();
            }
            if (type == typeof(IContainerProvider) || type == typeof(IContainerRegistry) || type == typeof(IContainerExtension))
            {
                return this;
            }
            if (!string.IsNullOrEmpty(name) || type.IsAbstract || type.IsInterface)
            {
                throw new InvalidOperationException($"Nothing is registered for {type.FullName}{(string.IsNullOrEmpty(name) ? "" : $" named '{name}'")}.");
            }
            return Create(type);
        }

        private IContainerRegistry Add(Type type, string name, Func<object> factory)
        {
            lock (registrations)
            {
                registrations[(type, name ?? "")] = factory;
            }
            return this;
        }

        private object Create(Type type)
        {
            var constructor = type.GetConstructors(BindingFlags.Public | BindingFlags.Instance)
                .OrderByDescending(x => x.GetParameters().Length)
                .FirstOrDefault()
                ?? throw new InvalidOperationException($"{type.FullName} has no public constructor.");
            var arguments = constructor.GetParameters()
                .Select(x => x.HasDefaultValue && !IsResolvable(x.ParameterType) ? x.DefaultValue : Resolve(x.ParameterType))
                .ToArray();
            return constructor.Invoke(arguments);
        }

        private bool IsResolvable(Type type)
        {
            lock (registrations)
            {
                if (registrations.ContainsKey((type, "")))
                {
                    return true;
                }
            }
            return !(type.IsAbstract || type.IsInterface || type.IsPrimitive || type == typeof(string));
        }
    }

    public static class IContainerProviderExtensions
    {
        public static T Resolve<T>(this IContainerProvider provider) => (T)provider.Resolve(typeof(T));

        public static T Resolve<T>(this IContainerProvider provider, string name) => (T)provider.Resolve(typeof(T), name);
    }

    public static class IContainerRegistryExtensions
    {
        public static IContainerRegistry RegisterSingleton<TFrom, TTo>(this IContainerRegistry registry) where TTo : TFrom
            => registry.RegisterSingleton(typeof(TFrom), typeof(TTo));

        public static IContainerRegistry RegisterSingleton<T>(this IContainerRegistry registry, Func<IContainerProvider, object> factoryMethod)
            => registry.RegisterSingleton(typeof(T), factoryMethod);

        public static IContainerRegistry Register<TFrom, TTo>(this IContainerRegistry registry) where TTo : TFrom
            => registry.Register(typeof(TFrom), typeof(TTo));

        /// <summary>Registers a view that regions navigate to by name (the type name unless given).</summary>
        public static void RegisterForNavigation<TView>(this IContainerRegistry registry, string? name = null)
        {
            name ??= typeof(TView).Name;
            Prism.Regions.RegionManager.NavigationTypes[name] = typeof(TView);
            registry.Register(typeof(object), typeof(TView), name);
        }

        public static void RegisterForNavigation<TView, TViewModel>(this IContainerRegistry registry, string? name = null)
        {
            ViewModelLocator.Register(typeof(TView), typeof(TViewModel));
            registry.RegisterForNavigation<TView>(name);
        }

        public static void RegisterDialog<TView, TViewModel>(this IContainerRegistry registry, string? name = null) where TViewModel : IDialogAware
        {
            ViewModelLocator.Register(typeof(TView), typeof(TViewModel));
            registry.Register(typeof(object), typeof(TView), name ?? typeof(TView).Name);
        }

        /// <summary>A host window that a dialog asks for by windowName.</summary>
        public static void RegisterDialogWindow<TWindow>(this IContainerRegistry registry, string name) where TWindow : IDialogWindow
            => registry.Register(typeof(IDialogWindow), typeof(TWindow), name);
    }
}
