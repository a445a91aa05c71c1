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
        IContainerRegistry RegisterInstance(Type type, object instance);

        IContainerRegistry RegisterSingleton(Type from, Type to);

        IContainerRegistry RegisterSingleton(Type type, Func<IContainerProvider, object> factoryMethod);

        IContainerRegistry Register(Type from, Type to);

        IContainerRegistry Register(Type from, Type to, string name);

        IContainerRegistry Register(Type type, Func<IContainerProvider, object> factoryMethod);

        bool IsRegistered(Type type);

        bool IsRegistered(Type type, string name);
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

        public static void ResetContainer()
        {
            current = null;
            factory = null;
        }
    }

    /// <summary>
    /// Registrations by type and name. An unregistered concrete type is built from its longest
    /// public constructor, each parameter resolved in turn.
    /// </summary>
    public sealed class ContainerExtension : IContainerExtension
    {
        private readonly Dictionary<(Type, string), Func<object>> registrations = new();

        public IContainerRegistry RegisterInstance(Type type, object instance) => Add(type, "", () => instance);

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

        public IContainerRegistry Register(Type type, Func<IContainerProvider, object> factoryMethod) => Add(type, "", () => factoryMethod(this));

        public bool IsRegistered(Type type) => IsRegistered(type, "");

        public bool IsRegistered(Type type, string name)
        {
            lock (registrations)
            {
                return registrations.ContainsKey((type, name));
            }
        }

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
            return IsRegistered(type) || !(type.IsAbstract || type.IsInterface || type.IsPrimitive || type == typeof(string));
        }
    }

    public static class IContainerProviderExtensions
    {
        public static T Resolve<T>(this IContainerProvider provider) => (T)provider.Resolve(typeof(T));

        public static T Resolve<T>(this IContainerProvider provider, string name) => (T)provider.Resolve(typeof(T), name);
    }

    public static class IContainerRegistryExtensions
    {
        public static IContainerRegistry RegisterInstance<TInterface>(this IContainerRegistry registry, TInterface instance)
            => registry.RegisterInstance(typeof(TInterface), instance!);

        public static IContainerRegistry RegisterSingleton<T>(this IContainerRegistry registry)
            => registry.RegisterSingleton(typeof(T), typeof(T));

        public static IContainerRegistry RegisterSingleton<TFrom, TTo>(this IContainerRegistry registry) where TTo : TFrom
            => registry.RegisterSingleton(typeof(TFrom), typeof(TTo));

        public static IContainerRegistry RegisterSingleton<T>(this IContainerRegistry registry, Func<IContainerProvider, object> factoryMethod)
            => registry.RegisterSingleton(typeof(T), factoryMethod);

        public static IContainerRegistry Register<T>(this IContainerRegistry registry)
            => registry.Register(typeof(T), typeof(T));

        public static IContainerRegistry Register<TFrom, TTo>(this IContainerRegistry registry) where TTo : TFrom
            => registry.Register(typeof(TFrom), typeof(TTo));

        public static IContainerRegistry Register<TFrom, TTo>(this IContainerRegistry registry, string name) where TTo : TFrom
            => registry.Register(typeof(TFrom), typeof(TTo), name);

        public static IContainerRegistry Register<T>(this IContainerRegistry registry, Func<IContainerProvider, object> factoryMethod)
            => registry.Register(typeof(T), factoryMethod);

        public static bool IsRegistered<T>(this IContainerRegistry registry) => registry.IsRegistered(typeof(T));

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

        public static void RegisterDialog<TView>(this IContainerRegistry registry, string? name = null)
            => registry.Register(typeof(object), typeof(TView), name ?? typeof(TView).Name);

        public static void RegisterDialog<TView, TViewModel>(this IContainerRegistry registry, string? name = null) where TViewModel : IDialogAware
        {
            ViewModelLocator.Register(typeof(TView), typeof(TViewModel));
            registry.RegisterDialog<TView>(name);
        }

        /// <summary>Replaces the default host window of dialogs.</summary>
        public static void RegisterDialogWindow<TWindow>(this IContainerRegistry registry) where TWindow : IDialogWindow
            => registry.Register(typeof(IDialogWindow), typeof(TWindow));

        /// <summary>A host window that a dialog asks for by windowName.</summary>
        public static void RegisterDialogWindow<TWindow>(this IContainerRegistry registry, string name) where TWindow : IDialogWindow
            => registry.Register(typeof(IDialogWindow), typeof(TWindow), name);
    }
}
