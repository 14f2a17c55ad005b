// The main window: the plug-ins with their selection, progress and result, and the functions
// that the program invokes by name.
var running = null;
var rows = {};

function loadPlugins() {
    var plugins = parse(api.Control.GetPlugins());
    var list = document.getElementById('plugins');
    list.innerHTML = '';
    rows = {};
    for (var i = 0; i < plugins.length; i++) {
        list.appendChild(createRow(plugins[i]));
    }
}

function createRow(plugin) {
    var row = create('li');
    var checkbox = create('input');
    checkbox.type = 'checkbox';
    checkbox.checked = plugin.selected;
    checkbox.onclick = function () {
        if (checkbox.checked) {
            api.Control.AddToSelection(plugin.name);
        } else {
            api.Control.RemoveFromSelection(plugin.name);
        }
    };
    var bar = create('div', 'bar');
    var fill = create('div');
    bar.appendChild(fill);
    var result = create('div', 'result');
    if (plugin.result) {
        renderResult(result, plugin.result.Success, plugin.result.Details);
    }
    row.appendChild(checkbox);
    row.appendChild(create('span', 'name', plugin.name));
    row.appendChild(create('div', 'description', plugin.description));
    row.appendChild(bar);
    row.appendChild(result);
    rows[plugin.name] = { checkbox: checkbox, fill: fill, result: result };
    return row;
}

function setRunning(job) {
    running = job;
    document.getElementById('test').disabled = job !== null;
    document.getElementById('fix').disabled = job !== null;
    document.getElementById('status').innerHTML = job ? job + ' running...' : '';
}

function EVENT_JOB_STARTED(json) {
    setRunning(parse(json).testResult);
}

function EVENT_PROGRESS_CHANGED(json) {
    var data = parse(json);
    if (rows[data.plugin]) {
        rows[data.plugin].fill.style.width = Math.max(0, Math.min(100, data.progress)) + '%';
    }
}

function EVENT_JOB_FINISHED(json) {
    var data = parse(json);
    if (data.testResult) {
        setRunning(null);
        loadPlugins();
        if (data.testResult === 'Test') {
            api.Window.OpenWindow('summary');
        }
    } else if (data.status === 'start') {
        if (rows[data.plugin]) { rows[data.plugin].result.innerHTML = 'Testing...'; }
    } else if (rows[data.plugin]) {
        renderResult(rows[data.plugin].result, data.success, data.details);
    }
}

function EVENT_RETEST_ISSUES() {
    for (var name in rows) {
        api.Control.AddToSelection(name);
    }
    api.Control.TestForIssues();
}

// Asked before the window closes, and told when the summary closes: the window may close when
// no job runs.
function EVENT_QUERY_CLOSE_WINDOW() {
    if (running === null) { loadPlugins(); }
    return running === null;
}

function OWTROUBELSHOOTER_EVENT_ERROR(code) {
    document.getElementById('status').innerHTML = 'Error ' + code;
}

document.getElementById('drag').onmousedown = function () { api.Window.StartDragging(); };
document.getElementById('version').innerHTML = api.Utils.GetVersion();
loadPlugins();
