// Shared by the pages. The program is reached through window.external (Window, Utils, Control).
var api = window.external;

function parse(json) {
    return typeof json === 'string' ? JSON.parse(json) : json;
}

function create(tag, className, text) {
    var node = document.createElement(tag);
    if (className) { node.className = className; }
    if (text) { node.appendChild(document.createTextNode(text)); }
    return node;
}

// A result's details: plain text, HTML from the plug-in (a support link button), or
// "ELECTRON_APPS:[...]" with one button an app.
function renderDetails(node, details) {
    var prefix = 'ELECTRON_APPS:';
    node.innerHTML = '';
    if (!details) { return; }
    if (details.indexOf(prefix) !== 0) {
        node.innerHTML = details;
        return;
    }
    var apps = JSON.parse(details.substring(prefix.length));
    for (var i = 0; i < apps.length; i++) {
        var button = create('button', 'app-link', 'Launch ' + apps[i].name + ' v' + apps[i].version);
        button.setAttribute('exepath', apps[i].exePath);
        node.appendChild(button);
    }
}

function renderResult(node, success, details) {
    node.className = 'result ' + (success ? 'ok' : 'issue');
    renderDetails(node, details);
}

document.onclick = function (e) {
    var target = (e || window.event).target || window.event.srcElement;
    if (target.className === 'issue-link') {
        api.Utils.OpenDefaultBrowser(target.getAttribute('url'));
    } else if (target.className === 'app-link') {
        api.Control.LaunchElectronApp(target.getAttribute('exepath'));
    }
};
