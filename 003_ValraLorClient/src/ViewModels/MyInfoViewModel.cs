/*
 * Drives a five-tab page: exactly one of the checked flags is set, and the matching view is loaded
 * into "MyGameRegion". The tab comes from the Change command or from a "tab" navigation parameter,
 * while "shop" and "currency" are one-shot extras. Each extra is passed on the next switch to the
 * orders or assets tab and then cleared. On leaving, the current tab is stored in the journal
 * entry, so navigating back restores the same tab.
 */
using ValraLor.Client.Models;
using ValraLor.Client.Utils;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;

namespace ValraLor.Client.ViewModels
{
    public class MyInfoViewModel : BindableBase, INavigationAware
    {
        private readonly IRegionManager _regionManager;
        /// <summary>
        /// Holds the canonical tab name: "recharge" becomes "orders", "ledger" becomes "assets",
        /// and anything unrecognized becomes "history".
        /// </summary>
        private string? currentTab = null;
        /// <summary>
        /// Set by OnNavigatedTo and cleared by NavigateToTab after it is used, so a later plain
        /// switch to the tab doesn't reuse it.
        /// </summary>
        private string? requestedShop = null;
        private string? requestedCurrency = null;
        /// <summary>
        /// Always returns false.
        /// </summary>
        public bool IsFlashing
        {
            get
            {
                return false;
            }            
        }

        public MyInfoViewModel(IRegionManager regionManager)
        {
            _regionManager = regionManager;
        }

        private bool _isHistoryChecked = true;
        public bool IsHistoryChecked
        {
            get { return _isHistoryChecked; }
            set { SetProperty(ref _isHistoryChecked, value); }
        }

        private bool _isFavChecked;
        public bool IsFavChecked
        {
            get { return _isFavChecked; }
            set { SetProperty(ref _isFavChecked, value); }
        }

        private bool _isOrdersChecked;
        public bool IsOrdersChecked
        {
            get { return _isOrdersChecked; }
            set { SetProperty(ref _isOrdersChecked, value); }
        }

        private bool _isPromotionChecked;
        public bool IsPromotionChecked
        {
            get { return _isPromotionChecked; }
            set { SetProperty(ref _isPromotionChecked, value); }
        }

        private bool _isAssetsChecked;
        public bool IsAssetsChecked
        {
            get { return _isAssetsChecked; }
            set { SetProperty(ref _isAssetsChecked, value); }
        }
        //切换
        public DelegateCommand<string> Change => new((tab) =>
        {
            NavigateToTab(tab);
        });

        private void NavigateToTab(string tab)
        {
            // Every case sets exactly one checked flag to true and the other four to false.
            switch (tab)
            {
                case "favorite":
                    currentTab = "favorite";
                    IsHistoryChecked = false; IsFavChecked = true; IsOrdersChecked = false; IsPromotionChecked = false; IsAssetsChecked = false;
                    _regionManager.Regions["MyGameRegion"].RequestNavigate("MyGame2");
                    break;
                case "orders":
                case "recharge":
                    currentTab = "orders";
                    IsHistoryChecked = false; IsFavChecked = false; IsOrdersChecked = true; IsPromotionChecked = false; IsAssetsChecked = false;
                    // When a shop was requested it is forwarded under "shop"; otherwise empty
                    // parameters are sent.
                    if (requestedShop != null)
                        _regionManager.Regions["MyGameRegion"].RequestNavigate("RechargeRecords",
                            new NavigationParameters { { "shop", requestedShop } });
                    else
                        _regionManager.Regions["MyGameRegion"].RequestNavigate("RechargeRecords", new NavigationParameters());
                    requestedShop = null;
                    break;
                case "assets":
                case "ledger":
                    currentTab = "assets";
                    IsHistoryChecked = false; IsFavChecked = false; IsOrdersChecked = false; IsPromotionChecked = false; IsAssetsChecked = true;
                    // "reset" is added only together with a requested currency.
                    var parameters = new NavigationParameters();
                    if (requestedCurrency != null)
                    {
                        parameters.Add("currency", requestedCurrency);
                        parameters.Add("reset", true);
                    }
                    requestedCurrency = null;
                    _regionManager.Regions["MyGameRegion"].RequestNavigate("MyAssets", parameters);
                    break;
                case "promotion":
                    currentTab = "promotion";
                    IsHistoryChecked = false; IsFavChecked = false; IsOrdersChecked = false; IsPromotionChecked = true; IsAssetsChecked = false;
                    _regionManager.Regions["MyGameRegion"].RequestNavigate("Agent");
                    break;
                // Null and unknown names land here; e.g. "foo" shows MyGame1 and records
                // "history".
                default://MyGame1
                    currentTab = "history";
                    IsHistoryChecked = true; IsFavChecked = false; IsOrdersChecked = false; IsPromotionChecked = false; IsAssetsChecked = false;
                    _regionManager.Regions["MyGameRegion"].RequestNavigate("MyGame1");
                    break;
            }
        }
        public void OnNavigatedTo(NavigationContext navigationContext)//可以接收要显示哪一个Tab
        {
            // Both extras are read before the tab switch, since NavigateToTab consumes them. A
            // missing key resets each one to null, so a value from an earlier visit doesn't carry
            // over.
            requestedShop = navigationContext.Parameters.ContainsKey("shop")
                ? navigationContext.Parameters.GetValue<string>("shop")
                : null;
            requestedCurrency = navigationContext.Parameters.ContainsKey("currency")
                ? navigationContext.Parameters.GetValue<string>("currency")
                : null;
            if (navigationContext.Parameters.ContainsKey("tab"))
            {
                // A non-string value becomes null and falls through to the history tab.
                var tab = navigationContext.Parameters["tab"] as string;
                NavigateToTab(tab);
            }
            else
            {
                // Without a "tab" parameter, the last shown tab is restored, or history on the
                // first visit.
                NavigateToTab(currentTab ?? "history");
            }
        }

        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            return true;
        }

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
            // Replaces the entry's parameters with only the tab. Going back replays "tab" but not
            // "shop" or "currency".
            var entry = navigationContext.NavigationService.Journal.CurrentEntry;
            if (entry != null)
                entry.Parameters = new NavigationParameters { { "tab", currentTab ?? "history" } };
        }
    }

}
