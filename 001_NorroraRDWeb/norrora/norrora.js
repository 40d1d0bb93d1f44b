// Injected into the web client's pages by WebClientModule. Sends one session id with the page's
// requests (header x-norrora-session), shows the 2FA prompt in a frame while that session is in
// progress, and clears a session that the prompt left unfinished (denied or cancelled).
(function () {
    var SESSION_HEADER = "x-norrora-session";
    var BASE = "/RDWeb/norrora/";
    var IN_PROGRESS = 1;
    var sessionId = Array.prototype.map.call(window.crypto.getRandomValues(new Uint8Array(16)), function (b) {
        return ("0" + b.toString(16)).slice(-2);
    }).join("");
    var frame = null;

    var open = XMLHttpRequest.prototype.open;
    XMLHttpRequest.prototype.open = function () {
        open.apply(this, arguments);
        this.setRequestHeader(SESSION_HEADER, sessionId);
    };
    if (window.fetch) {
        var originalFetch = window.fetch;
        window.fetch = function (input, init) {
            init = init || {};
            var headers = new Headers(init.headers || {});
            headers.set(SESSION_HEADER, sessionId);
            init.headers = headers;
            return originalFetch.call(window, input, init);
        };
    }

    function service(page) {
        var headers = {};
        headers[SESSION_HEADER] = sessionId;
        return get(BASE + page, headers);
    }

    function get(url, headers) {
        return new Promise(function (resolve) {
            var xhr = new XMLHttpRequest();
            open.call(xhr, "GET", url);
            Object.keys(headers).forEach(function (name) { xhr.setRequestHeader(name, headers[name]); });
            xhr.setRequestHeader("Cache-Control", "no-cache");
            xhr.onload = function () { resolve(xhr.responseText); };
            xhr.onerror = function () { resolve(""); };
            xhr.send();
        });
    }

    function readState() {
        return service("norrorastate.aspx").then(function (text) {
            try {
                return JSON.parse(text);
            } catch (e) {
                return null;
            }
        });
    }

    function removeFrame() {
        if (frame) {
            frame.parentNode.removeChild(frame);
            frame = null;
        }
    }

    function showFrame(url) {
        frame = document.createElement("iframe");
        frame.id = "norrora-prompt";
        frame.src = url;
        frame.style.cssText = "position:fixed;top:5%;left:10%;width:80%;height:90%;z-index:10000;background:#fff;border:1px solid #888";
        frame.onload = function () {
            var path;
            try {
                path = frame.contentWindow.location.pathname.toLowerCase();
            } catch (e) {
                return;
            }
            if (path.indexOf(BASE.toLowerCase() + "callback.aspx") === 0) {
                readState().then(function (state) {
                    if (state && state.AuthStatus === IN_PROGRESS) {
                        service("clearsession.aspx");
                    }
                    removeFrame();
                });
            }
        };
        document.body.appendChild(frame);
    }

    function poll() {
        readState().then(function (state) {
            if (state && state.AuthStatus === IN_PROGRESS) {
                if (!frame) {
                    showFrame(state.WebUri);
                }
            } else {
                removeFrame();
            }
            setTimeout(poll, 2000);
        });
    }

    poll();
})();
