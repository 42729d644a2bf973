namespace BelriBex
{
    /// <summary>
    /// Scripts MainWindow and JSBound run in the browser. They call back into JSBound, which
    /// MainWindow registers as "boundAsync".
    /// </summary>
    public static class JsFunctionsForInject
    {
        private const string bindBoundAsync = "CefSharp.BindObjectAsync('boundAsync').then(function () {";

        public static readonly string preventContextMenu =
            "document.addEventListener('contextmenu', function (e) { e.preventDefault(); });";

        /// <summary>
        /// Clicks on a web page are reported with the page's scroll offset, scrolling as it
        /// happens.
        /// </summary>
        public static readonly string clickAndScrollFunc = bindBoundAsync +
            " document.addEventListener('click', function (e) { boundAsync.clickForFreeBrowsing(Math.round(e.clientX), Math.round(e.clientY)); }, true);" +
            " window.addEventListener('scroll', function () { boundAsync.cSharpToJS(Math.round(window.pageYOffset)); });" +
            " });";

        /// <summary>
        /// A "finish" button on the page (id or class finishButton) ends the task.
        /// </summary>
        public static readonly string finishButtonFunc = bindBoundAsync +
            " document.addEventListener('click', function (e) {" +
            " var el = e.target.closest ? e.target.closest('#finishButton, .finishButton') : null;" +
            " if (el) { boundAsync.finishButtonPressed(); } }, true);" +
            " });";

        /// <summary>
        /// A click on a survey's submit button ends the survey a second later, once the answer is sent.
        /// </summary>
        public static readonly string checkIfUserClickedOnSubmitButtonSurvey = bindBoundAsync +
            " document.addEventListener('submit', function () { setTimeout(function () { boundAsync.finishButtonPressed(); }, 1000); }, true);" +
            " });";

        public static readonly string clearDOM =
            "document.querySelectorAll('video, audio').forEach(function (m) { m.pause(); }); document.body.innerHTML = '';";

        public static readonly string getCurrentVideoTimeStamp = bindBoundAsync +
            " var v = document.querySelector('video'); if (v) { boundAsync.currentVideoTimestamp(v.currentTime); }" +
            " });";
    }
}
