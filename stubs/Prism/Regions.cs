// Stand-in for the Prism 8 package (Prism.Wpf, not served here): regions, navigation with parameters and the back/forward journal.
using System.Collections;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Prism.Common;
using Prism.Ioc;
using Prism.Mvvm;

namespace Prism.Regions
{
    public class NavigationParameters : ParametersBase
    {
    }

    public class NavigationContext
    {
        public NavigationContext(IRegionNavigationService navigationService, NavigationParameters? navigationParameters)
        {
            NavigationService = navigationService;
            Parameters = navigationParameters ?? new NavigationParameters();
        }

        public IRegionNavigationService NavigationService { get; }

        public NavigationParameters Parameters { get; }
    }

    public interface INavigationAware
    {
        void OnNavigatedTo(NavigationContext navigationContext);

        bool IsNavigationTarget(NavigationContext navigationContext);

        void OnNavigatedFrom(NavigationContext navigationContext);
    }

    public interface INavigateAsync
    {
        void RequestNavigate(Uri target, NavigationParameters? navigationParameters);
    }

    public static class NavigationAsyncExtensions
    {
        public static void RequestNavigate(this INavigateAsync navigation, string target)
            => navigation.RequestNavigate(new Uri(target, UriKind.RelativeOrAbsolute), null);

        public static void RequestNavigate(this INavigateAsync navigation, string target, NavigationParameters navigationParameters)
            => navigation.RequestNavigate(new Uri(target, UriKind.RelativeOrAbsolute), navigationParameters);
    }

    public interface IRegionNavigationJournalEntry
    {
        Uri Uri { get; }

        NavigationParameters? Parameters { get; set; }
    }

    public interface IRegionNavigationJournal
    {
        bool CanGoBack { get; }

        IRegionNavigationJournalEntry? CurrentEntry { get; }

        void GoBack();
    }

    public interface IRegionNavigationService : INavigateAsync
    {
        IRegionNavigationJournal Journal { get; }
    }

    public interface IRegion : INavigateAsync
    {
        string Name { get; }

        IEnumerable<object> Views { get; }

        IEnumerable<object> ActiveViews { get; }

        IRegionNavigationService NavigationService { get; }
    }

    public interface IRegionCollection : IEnumerable<IRegion>
    {
        IRegion this[string regionName] { get; }

        bool ContainsRegionWithName(string regionName);
    }

    public interface IRegionManager
    {
        IRegionCollection Regions { get; }

        IRegionManager RegisterViewWithRegion(string regionName, Type viewType);

        void RequestNavigate(string regionName, string source);

        void RequestNavigate(string regionName, string source, NavigationParameters navigationParameters);
    }

    /// <summary>
    /// Holds the regions. A ContentControl becomes a region when RegionName is set on it; the
    /// region shows its active view as the control's Content.
    /// </summary>
    public class RegionManager : IRegionManager
    {
        internal static readonly Dictionary<string, Type> NavigationTypes = new();

        private readonly RegionCollection regions = new();
        private readonly Dictionary<string, List<Type>> registeredViews = new();

        public static readonly DependencyProperty RegionNameProperty = DependencyProperty.RegisterAttached(
            "RegionName", typeof(string), typeof(RegionManager), new PropertyMetadata(null, OnRegionNameChanged));

        public static string? GetRegionName(DependencyObject obj) => (string?)obj.GetValue(RegionNameProperty);

        public static void SetRegionName(DependencyObject obj, string? value) => obj.SetValue(RegionNameProperty, value);

        public IRegionCollection Regions => regions;

        public IRegionManager RegisterViewWithRegion(string regionName, Type viewType)
        {
            lock (registeredViews)
            {
                if (!registeredViews.TryGetValue(regionName, out var list))
                {
                    registeredViews[regionName] = list = new List<Type>();
                }
                list.Add(viewType);
            }
            if (regions.ContainsRegionWithName(regionName))
            {
                ((Region)regions[regionName]).Add(CreateView(viewType));
            }
            return this;
        }

        public void RequestNavigate(string regionName, string source) => RequestNavigate(regionName, source, null!);

        /// <summary>A region that does not exist yet makes this a no-op.</summary>
        public void RequestNavigate(string regionName, string source, NavigationParameters navigationParameters)
        {
            if (regions.ContainsRegionWithName(regionName))
            {
                regions[regionName].RequestNavigate(new Uri(source, UriKind.RelativeOrAbsolute), navigationParameters);
            }
        }

        internal static object CreateView(Type viewType)
        {
            var view = ContainerLocator.Container.Resolve(viewType);
            ViewModelLocator.AutowireIfNeeded(view);
            return view;
        }

        private static void OnRegionNameChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (DesignerProperties.GetIsInDesignMode(d) || e.NewValue is not string name || d is not ContentControl host)
            {
                return;
            }
            if (ContainerLocator.Container?.Resolve(typeof(IRegionManager)) is not RegionManager manager)
            {
                return;
            }
            // A host created again (its view rebuilt) takes over the name from the old one.
            manager.regions.Remove(name);
            var region = new Region(name, host);
            manager.regions.Add(region);
            List<Type> views;
            lock (manager.registeredViews)
            {
                views = manager.registeredViews.TryGetValue(name, out var list) ? list.ToList() : new List<Type>();
            }
            foreach (var viewType in views)
            {
                region.Add(CreateView(viewType));
            }
        }

        private sealed class RegionCollection : IRegionCollection
        {
            private readonly List<IRegion> items = new();

            public IRegion this[string regionName]
            {
                get
                {
                    lock (items)
                    {
                        return items.FirstOrDefault(x => x.Name == regionName)
                            ?? throw new KeyNotFoundException($"The region manager does not contain the {regionName} region.");
                    }
                }
            }

            public bool ContainsRegionWithName(string regionName)
            {
                lock (items)
                {
                    return items.Any(x => x.Name == regionName);
                }
            }

            public void Add(IRegion region)
            {
                lock (items)
                {
                    items.Add(region);
                }
            }

            public bool Remove(string regionName)
            {
                lock (items)
                {
                    return items.RemoveAll(x => x.Name == regionName) > 0;
                }
            }

            public IEnumerator<IRegion> GetEnumerator()
            {
                lock (items)
                {
                    return items.ToList().GetEnumerator();
                }
            }

            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        }
    }

    /// <summary>A single-active region over a ContentControl.</summary>
    internal sealed class Region : IRegion
    {
        private readonly ContentControl host;
        private readonly List<object> views = new();

        public Region(string name, ContentControl host)
        {
            Name = name;
            this.host = host;
            NavigationService = new RegionNavigationService(this);
        }

        public string Name { get; }

        public IEnumerable<object> Views => views.ToList();

        public IEnumerable<object> ActiveViews => host.Content is { } active && views.Contains(active) ? new[] { active } : Array.Empty<object>();

        public IRegionNavigationService NavigationService { get; }

        public void Add(object view)
        {
            views.Add(view);
            if (!ActiveViews.Any())
            {
                Activate(view);
            }
        }

        public void Activate(object view)
        {
            host.Content = view;
        }

        public void RequestNavigate(Uri target, NavigationParameters? navigationParameters)
            => NavigationService.RequestNavigate(target, navigationParameters);
    }

    internal sealed class RegionNavigationService : IRegionNavigationService
    {
        private readonly RegionNavigationJournal journal;

        public RegionNavigationService(Region region)
        {
            Region = region;
            journal = new RegionNavigationJournal(this);
        }

        private Region Region { get; }

        public IRegionNavigationJournal Journal => journal;

        /// <summary>A failed navigation is traced, not thrown.</summary>
        public void RequestNavigate(Uri target, NavigationParameters? navigationParameters)
        {
            try
            {
                Navigate(target, navigationParameters, true);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError($"Navigation of region {Region.Name} to {target} failed: {ex}");
            }
        }

        /// <summary>
        /// Tells the active views they are left, reuses a view of the target that accepts the
        /// context (or creates one), records the entry and tells the view it is shown.
        /// </summary>
        internal void Navigate(Uri target, NavigationParameters? navigationParameters, bool record)
        {
            var context = new NavigationContext(this, navigationParameters);
            var contract = target.OriginalString.Split('?')[0].Trim('/');
            foreach (var active in Region.ActiveViews.ToList())
            {
                Invoke(active, x => x.OnNavigatedFrom(context));
            }
            Type? viewType;
            lock (RegionManager.NavigationTypes)
            {
                RegionManager.NavigationTypes.TryGetValue(contract, out viewType);
            }
            var view = Region.Views.FirstOrDefault(x => (viewType != null ? x.GetType() == viewType : x.GetType().Name == contract) && Accepts(x, context));
            if (view == null)
            {
                view = ContainerLocator.Container.Resolve(typeof(object), contract);
                ViewModelLocator.AutowireIfNeeded(view);
                Region.Add(view);
            }
            if (record)
            {
                journal.Record(new RegionNavigationJournalEntry(target, navigationParameters));
            }
            Region.Activate(view);
            Invoke(view, x => x.OnNavigatedTo(context));
        }

        private static bool Accepts(object view, NavigationContext context)
        {
            if (view is INavigationAware aware && !aware.IsNavigationTarget(context))
            {
                return false;
            }
            return view is not FrameworkElement { DataContext: INavigationAware model } || model.IsNavigationTarget(context);
        }

        private static void Invoke(object view, Action<INavigationAware> action)
        {
            if (view is INavigationAware aware)
            {
                action(aware);
            }
            if (view is FrameworkElement { DataContext: INavigationAware model } && !ReferenceEquals(model, view))
            {
                action(model);
            }
        }
    }

    internal sealed class RegionNavigationJournalEntry : IRegionNavigationJournalEntry
    {
        public RegionNavigationJournalEntry(Uri uri, NavigationParameters? parameters)
        {
            Uri = uri;
            Parameters = parameters;
        }

        public Uri Uri { get; }

        public NavigationParameters? Parameters { get; set; }
    }

    internal sealed class RegionNavigationJournal : IRegionNavigationJournal
    {
        private readonly RegionNavigationService navigationService;
        private readonly Stack<IRegionNavigationJournalEntry> back = new();

        public RegionNavigationJournal(RegionNavigationService navigationService)
        {
            this.navigationService = navigationService;
        }

        public bool CanGoBack => back.Count > 0;

        public IRegionNavigationJournalEntry? CurrentEntry { get; private set; }

        public void Record(IRegionNavigationJournalEntry entry)
        {
            if (CurrentEntry != null)
            {
                back.Push(CurrentEntry);
            }
            CurrentEntry = entry;
        }

        /// <summary>
        /// The entry left stays current while the views are told, so a view may rewrite it in
        /// OnNavigatedFrom; it is dropped once the earlier entry is shown.
        /// </summary>
        public void GoBack()
        {
            if (!CanGoBack)
            {
                return;
            }
            var entry = back.Peek();
            navigationService.Navigate(entry.Uri, entry.Parameters, false);
            back.Pop();
            CurrentEntry = entry;
        }
    }
}
