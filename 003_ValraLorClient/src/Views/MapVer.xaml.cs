/*
 * Renders HTML text in a WPF WebBrowser and places the dialog window that hosts it. Content
 * arrives through the attached Html property. Each change passes through NormalizeHtml, which
 * extracts the body and strips listed tags, event attributes and rejected URLs, or falls back to
 * encoded plain text. BuildHtmlDocument then wraps the result in a dark page with a scripted
 * scrollbar. On first load the control positions its window against the main window's workspace,
 * and when that window closes it brings the main window forward.
 */
using System;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using ValraLor.Client.Utils;

namespace ValraLor.Client.Views
{
    public partial class MapVer : UserControl
    {
        /// <summary>
        /// Can be set on any DependencyObject, but OnHtmlChanged renders only when the target is a
        /// WebBrowser; on other elements the value is just stored.
        /// </summary>
        public static readonly DependencyProperty HtmlProperty =
            DependencyProperty.RegisterAttached("Html", typeof(string), typeof(MapVer), new PropertyMetadata(null, OnHtmlChanged));

        /// <summary>
        /// The lazy group stops at the first closing body tag, and [\s\S] lets the capture span
        /// lines.
        /// </summary>
        private static readonly Regex BodyRegex = new Regex(
            "<body[^>]*>(?<body>[\\s\\S]*?)</body>",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Matches each listed element either as a full element up to its own closing tag
        /// (backreference \1) or as a lone opening tag.
        /// </summary>
        private static readonly Regex UnsafeHtmlRegex = new Regex(
            "<\\s*(script|iframe|object|embed|link|meta)[\\s\\S]*?</\\s*\\1\\s*>|<\\s*(script|iframe|object|embed|link|meta)[^>]*>",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// The lookbehind needs whitespace, a slash or a quote before "on", so the "on" inside
        /// "button=" is not matched.
        /// </summary>
        private static readonly Regex EventHandlerAttributeRegex = new Regex(
            "(?<=[\\s/\"'])on\\w+\\s*=\\s*(?:\"[^\"]*\"|'[^']*'|[^\\s>]*)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Whichever quoting style is used, the value lands in group v for the check in
        /// NormalizeHtml.
        /// </summary>
        private static readonly Regex UrlAttributeRegex = new Regex(
            "(?<=[\\s/\"'])(?:href|src|action|formaction|background|data|poster|dynsrc|lowsrc|xlink:href)\\s*=\\s*(?:\"(?<v>[^\"]*)\"|'(?<v>[^']*)'|(?<v>[^\\s>]*))",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Accepts values that start, after spaces, with http:, https:, mailto:, data:image/, # or
        /// /, or that contain no colon or ampersand at all. Example: "javascript:run()" and
        /// "page?a=1&amp;b=2" fail, while "img/map.png" passes.
        /// </summary>
        private static readonly Regex SafeUrlRegex = new Regex(
            "^\\s*(?:https?:|mailto:|data:image/|#|/|[^:&]*$)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static readonly Regex HtmlTagRegex = new Regex(
            "<[^>]+>",
            RegexOptions.Compiled);

        public MapVer()
        {
            InitializeComponent();
            this.Loaded += MapVer_Loaded;
        }

        public static string GetHtml(DependencyObject obj)
        {
            // Never returns null: an unset or non-string value reads as an empty string.
            return obj.GetValue(HtmlProperty) as string ?? string.Empty;
        }

        public static void SetHtml(DependencyObject obj, string value)
        {
            obj.SetValue(HtmlProperty, value);
        }

        private static void OnHtmlChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // A null new value still renders, because NormalizeHtml turns it into the placeholder.
            if (d is WebBrowser browser)
            {
                browser.NavigateToString(BuildHtmlDocument(e.NewValue as string));
            }
        }

        private void MapVer_Loaded(object sender, RoutedEventArgs e)
        {
            // Detaching first makes the sizing run only once per instance, even if the control is
            // loaded again.
            this.Loaded -= MapVer_Loaded;

            var window = Window.GetWindow(this);
            if (window == null)
            {
                return;
            }

            var mainWindow = Application.Current.MainWindow;
            var contentWorkspace = mainWindow?.FindName("MainContentWorkspace") as FrameworkElement;
            var mainWorkspace = mainWindow?.FindName("MainWorkspace") as FrameworkElement;
            // The anchor is the content workspace if it is at least 760 wide, otherwise the main
            // workspace if it is at least 640 wide, otherwise null. Example: widths 700 and 900
            // pick the main workspace, and 700 and 600 give null.
            var anchorLayout =
                contentWorkspace != null && contentWorkspace.ActualWidth >= 760
                    ? contentWorkspace
                    : mainWorkspace != null && mainWorkspace.ActualWidth >= 640
                        ? mainWorkspace
                        : null;

            DialogWindowPositionHelper.ApplyResponsiveDialogBounds(
                window,
                this,
                760,
                600,
                640,
                480,
                positioningElement: anchorLayout);
            DialogWindowPositionHelper.CenterOnPlatformAndFollow(window, false, anchorLayout);

            // Removing before adding keeps one Closed subscription even if the handler was already
            // attached.
            window.Closed -= MapVerWindow_Closed;
            window.Closed += MapVerWindow_Closed;
        }

        /// <summary>
        /// Static, so the window's Closed list holds no reference to this control; it unhooks
        /// itself before raising the main window.
        /// </summary>
        private static void MapVerWindow_Closed(object sender, EventArgs e)
        {
            if (sender is Window window)
            {
                window.Closed -= MapVerWindow_Closed;
            }

            DialogWindowPositionHelper.BringMainWindowToFront();
        }

        private static string BuildHtmlDocument(string content)
        {
            var body = NormalizeHtml(content);
            // Native overflow is hidden, and #content scrolls by a negative top. syncThumb hides
            // the bar when at most 1px can scroll; otherwise the thumb height is max(38,
            // viewport/content × track). Example: viewport and track 400, content 1000 give a
            // thumb of 160 and a max of 600; scrollTop 300 puts the thumb at round(300/600 × 240)
            // = 120. Dragging maps the thumb offset back to scrollTop, a track click pages by one
            // viewport, and the delayed setScroll calls re-measure after layout.
            return @"<!DOCTYPE html>
<html>
<head>
<meta charset=""utf-8"" />
<meta http-equiv=""X-UA-Compatible"" content=""IE=edge"" />
<style>
html, body {
    margin: 0;
    padding: 0;
    height: 100%;
    background: #111722;
    color: #F5F7FB;
    font-family: 'Microsoft YaHei', 'Segoe UI', Arial, sans-serif;
    font-size: 14px;
    font-weight: 400;
    line-height: 1.6;
    overflow: hidden;
}
#viewport {
    position: absolute;
    left: 0;
    top: 0;
    right: 0;
    bottom: 0;
    overflow: hidden;
}
#content {
    position: absolute;
    left: 0;
    top: 0;
    right: 18px;
    padding-right: 12px;
}
#scrollbar {
    position: absolute;
    top: 0;
    right: 0;
    bottom: 0;
    width: 8px;
    background: #111722;
    display: none;
}
#scrollThumb {
    position: absolute;
    top: 0;
    right: 0;
    width: 8px;
    min-height: 38px;
    border-radius: 4px;
    background: #2A3345;
    cursor: pointer;
}
#scrollThumb:hover {
    background: #3A465C;
}
* {
    box-sizing: border-box;
}
p {
    margin: 0;
}
div {
    margin: 0;
}
strong, b {
    font-weight: 600;
}
ul, ol {
    margin: 0 0 14px 22px;
    padding: 0;
}
li {
    margin: 4px 0;
}
a {
    color: #27C6FF;
    text-decoration: none;
}
img, video {
    max-width: 100%;
    height: auto;
}
.empty {
    color: #8D96A5;
}
</style>
</head>
<body>
<div id=""viewport""><div id=""content"">" + body + @"</div></div>
<div id=""scrollbar""><div id=""scrollThumb""></div></div>
<script>
(function () {
    var viewport = document.getElementById('viewport');
    var content = document.getElementById('content');
    var scrollbar = document.getElementById('scrollbar');
    var thumb = document.getElementById('scrollThumb');
    var scrollTop = 0;
    var dragStartY = 0;
    var dragStartTop = 0;

    function viewportHeight() {
        return viewport.clientHeight || document.documentElement.clientHeight || document.body.clientHeight || 0;
    }

    function contentHeight() {
        return content.scrollHeight || content.offsetHeight || 0;
    }

    function maxScroll() {
        return Math.max(0, contentHeight() - viewportHeight());
    }

    function clamp(value, min, max) {
        return Math.max(min, Math.min(max, value));
    }

    function syncThumb() {
        var max = maxScroll();
        if (max <= 1) {
            scrollbar.style.display = 'none';
            content.style.right = '0px';
            content.style.top = '0px';
            scrollTop = 0;
            return;
        }

        scrollbar.style.display = 'block';
        content.style.right = '18px';
        var trackHeight = scrollbar.clientHeight || viewportHeight();
        var thumbHeight = Math.max(38, Math.round(viewportHeight() / contentHeight() * trackHeight));
        var thumbTop = Math.round(scrollTop / max * Math.max(1, trackHeight - thumbHeight));
        thumb.style.height = thumbHeight + 'px';
        thumb.style.top = thumbTop + 'px';
    }

    function setScroll(value) {
        scrollTop = clamp(value, 0, maxScroll());
        content.style.top = (-scrollTop) + 'px';
        syncThumb();
    }

    function onWheel(e) {
        e = e || window.event;
        var delta = e.wheelDelta ? -e.wheelDelta : (e.detail || 0) * 40;
        setScroll(scrollTop + delta);
        if (e.preventDefault) {
            e.preventDefault();
        }
        e.returnValue = false;
        return false;
    }

    function onDragMove(e) {
        e = e || window.event;
        var trackHeight = scrollbar.clientHeight || viewportHeight();
        var thumbHeight = thumb.offsetHeight || 38;
        var trackRange = Math.max(1, trackHeight - thumbHeight);
        var nextTop = clamp(dragStartTop + e.clientY - dragStartY, 0, trackRange);
        setScroll(nextTop / trackRange * maxScroll());
        if (e.preventDefault) {
            e.preventDefault();
        }
        e.returnValue = false;
        return false;
    }

    function onDragEnd() {
        document.onmousemove = null;
        document.onmouseup = null;
    }

    thumb.onmousedown = function (e) {
        e = e || window.event;
        dragStartY = e.clientY;
        dragStartTop = parseInt(thumb.style.top, 10) || 0;
        document.onmousemove = onDragMove;
        document.onmouseup = onDragEnd;
        return false;
    };

    scrollbar.onmousedown = function (e) {
        e = e || window.event;
        var target = e.target || e.srcElement;
        if (target === thumb) {
            return false;
        }

        var rect = scrollbar.getBoundingClientRect();
        var y = e.clientY - rect.top;
        var thumbTop = parseInt(thumb.style.top, 10) || 0;
        setScroll(scrollTop + (y < thumbTop ? -viewportHeight() : viewportHeight()));
        return false;
    };

    viewport.onmousewheel = onWheel;
    document.onmousewheel = onWheel;
    if (document.addEventListener) {
        document.addEventListener('DOMMouseScroll', onWheel, false);
    }

    window.onresize = function () { setScroll(scrollTop); };
    setTimeout(function () { setScroll(0); }, 0);
    setTimeout(function () { setScroll(scrollTop); }, 150);
    setTimeout(function () { setScroll(scrollTop); }, 500);
})();
</script>
</body>
</html>";
        }

        private static string NormalizeHtml(string content)
        {
            // Null, empty or whitespace input becomes a placeholder styled by the .empty CSS rule.
            if (string.IsNullOrWhiteSpace(content))
            {
                return "<div class=\"empty\">暂无更新说明</div>";
            }

            var normalized = content.Trim();
            // A full document is cut down to its body markup; a fragment with no body tag passes
            // through unchanged.
            var bodyMatch = BodyRegex.Match(normalized);
            if (bodyMatch.Success)
            {
                normalized = bodyMatch.Groups["body"].Value;
            }

            // Elements are removed first, then on* attributes, then URL attributes whose value
            // SafeUrlRegex rejects; the tag itself stays.
            normalized = UnsafeHtmlRegex.Replace(normalized, string.Empty);
            normalized = EventHandlerAttributeRegex.Replace(normalized, string.Empty);
            normalized = UrlAttributeRegex.Replace(
                normalized,
                m => SafeUrlRegex.IsMatch(m.Groups["v"].Value) ? m.Value : string.Empty);

            // The check runs after stripping, so "<script>x</script>hi" becomes "hi" and takes the
            // plain-text path.
            if (HtmlTagRegex.IsMatch(normalized))
            {
                return normalized;
            }

            // Example: "a\r\nb<c" has no complete tag and yields "a<br>b&lt;c".
            return WebUtility.HtmlEncode(normalized)
                .Replace("\r\n", "\n")
                .Replace("\r", "\n")
                .Replace("\n", "<br>");
        }
    }
}
