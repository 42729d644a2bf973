// Scripts of the generated test pages. They call back into the program through the object it
// registers as "boundAsync" (JSBound); each call is bound first and returns a promise.
function callBound(call) {
    return CefSharp.BindObjectAsync('boundAsync').then(function () { return call(boundAsync); });
}
