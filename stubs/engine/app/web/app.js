// Stand-in for the accounting engine's page script (see ../windows_engine.py): what the desktop window
// calls (accountingOpenSection, accountingPrepareUpdate, accountingAutoUpdateReady, labelOpen,
// AccountContext, RequestGuard, entity, activeLocation) and the messages it takes.
var state = null, pending = 0, entity = 'ledger', activeLocation = 'ledger', labelRequest = null;
var sections = ['ledger', 'accounts', 'store-backups', 'labels'];
var $ = function (id) { return document.getElementById(id); };
window.AccountContext = { identity: function () { return state && state.account ? state.account.id : ''; } };
window.RequestGuard = { context: function () { return pending ? 'busy' : 'idle'; } };
function esc(text) { return String(text).replace(/[&<>"]/g, function (c) { return '&#' + c.charCodeAt(0) + ';'; }); }
function notice(text) { $('notice').textContent = text || ''; }
async function api(path, body) {
  pending++;
  try {
    var response = await fetch(path, body ? { method: 'POST', headers: { 'Content-Type': 'application/json' }, body: JSON.stringify(body) } : {});
    var value = await response.json();
    if (!response.ok) throw new Error(value.message || 'درخواست انجام نشد.');
    state = value; render(); return value;
  } catch (error) { notice(error.message); } finally { pending--; }
}
function render() {
  var account = state.account;
  $('title').textContent = account ? 'حسابداری · ' + account.name + (account.independent ? ' (دفتر مستقل)' : '') : 'حسابداری · حسابی انتخاب نشده';
  $('entries').innerHTML = state.entries.map(function (e) { return '<tr><td>' + esc(e.at) + '</td><td>' + esc(e.text) + '</td><td>' + esc(e.amount) + '</td></tr>'; }).join('');
  $('account-list').innerHTML = state.accounts.map(function (a) { return '<li>' + esc(a.name) + (account && a.id === account.id ? ' ✓' : '') + (a.independent ? ' · دفتر مستقل' : '') + '</li>'; }).join('') || '<li>هنوز حسابی نیست.</li>';
  $('backup-list').innerHTML = state.backups.map(function (b) { return '<li>' + esc(b) + ' <a href="/backups/' + encodeURIComponent(b) + '" download="' + esc(b) + '">دریافت</a></li>'; }).join('');
}
function show(name) {
  activeLocation = name;
  sections.forEach(function (s) { $(s).classList.toggle('open', s === name); });
}
function unsaved() { return $('entry-text').value.trim() !== '' || $('entry-amount').value.trim() !== ''; }
function accountingPrepareUpdate() {
  if (unsaved()) return { ready: false, reason: 'سند ثبت‌نشده‌ای در فرم هست؛ ابتدا آن را ذخیره یا پاک کن.' };
  if (pending) return { ready: false, reason: 'درخواستی هنوز در حال انجام است؛ کمی صبر کن.' };
  return { ready: true };
}
function accountingAutoUpdateReady() { return accountingPrepareUpdate(); }
function accountingOpenSection(name) {
  if (sections.indexOf(name) < 0 || name === 'labels') return { opened: false, reason: 'بخش «' + name + '» در این صفحه نیست.' };
  show(name); return { opened: true };
}
function labelOpen() { show('labels'); }
function number(id) { return Number($(id).value); }
function labelDocument(v) {
  var bars = Array.prototype.map.call(v.text, function (c) { return '<i style="width:' + (c.charCodeAt(0) % 3 + 1) * 0.3 + 'mm"></i>'; }).join('');
  var rows = '', made = 0;
  for (var r = 0; r < v.rows; r++) {
    var cells = '';
    for (var c = 0; c < v.columns; c++, made++) cells += made < v.copies ? '<div class="barcode-sticker"><b>' + esc(v.text) + '</b><div class="bars">' + bars + '</div></div>' : '<div class="label-empty"></div>';
    rows += '<div class="label-print-row">' + cells + '</div>';
  }
  return '<!doctype html><html dir="rtl"><head><meta charset="utf-8"><style>@page{size:' + v.paperWidth + 'mm ' + v.height + 'mm;margin:0}html,body{margin:0;padding:0}body{font-family:IRANYekanX}' +
    '.label-print-row{box-sizing:border-box;display:flex;direction:rtl;width:' + v.paperWidth + 'mm;height:' + v.height + 'mm;padding:0 ' + v.marginRight + 'mm 0 ' + v.marginLeft + 'mm;gap:' + v.gapX + 'mm;break-after:page;overflow:hidden}' +
    '.label-print-row>div{box-sizing:border-box;flex:none;width:' + v.width + 'mm;height:' + v.height + 'mm;overflow:hidden;text-align:center;font-size:3mm;padding-top:2mm}' +
    '.bars{display:flex;justify-content:center;gap:0.3mm;height:10mm;margin-top:1mm}.bars i{display:block;background:#000}</style></head><body>' + rows + '</body></html>';
}
function printLabels() {
  var v = { text: $('label-text').value, copies: number('label-copies'), columns: number('label-columns'), width: number('label-width'), height: number('label-height'),
    gapX: number('label-gap'), marginLeft: number('label-left'), marginRight: number('label-right') };
  v.rows = Math.ceil(v.copies / v.columns);
  v.paperWidth = v.columns * v.width + (v.columns - 1) * v.gapX + v.marginLeft + v.marginRight;
  if (!window.accountingNativeLabelPrinting || !window.chrome || !window.chrome.webview) { window.print(); return; }
  var id = Array.prototype.map.call(crypto.getRandomValues(new Uint8Array(16)), function (b) { return (b + 256).toString(16).slice(1); }).join('');
  labelRequest = id; $('label-result').textContent = 'در انتظار پنجرهٔ چاپ…';
  window.chrome.webview.postMessage({ action: 'print-labels', id: id, html: labelDocument(v), paperWidth: v.paperWidth, height: v.height, width: v.width,
    gapX: v.gapX, marginLeft: v.marginLeft, marginRight: v.marginRight, columns: v.columns, rows: v.rows, copies: v.copies });
}
if (window.chrome && window.chrome.webview) window.chrome.webview.addEventListener('message', function (event) {
  var data = event.data;
  if (data && data.action === 'label-print-result' && data.requestId === labelRequest) $('label-result').textContent = 'نتیجه: ' + data.state + (data.message ? ' · ' + data.message : '');
});
document.querySelectorAll('[data-open]').forEach(function (b) { b.onclick = function () { show(b.dataset.open); }; });
$('entry-save').onclick = async function () {
  if (!$('entry-text').value.trim()) return notice('شرح سند خالی است.');
  if (await api('/api/entries', { text: $('entry-text').value, amount: Number($('entry-amount').value) || 0 })) { $('entry-text').value = $('entry-amount').value = ''; notice(''); }
};
$('backup-now').onclick = function () { api('/api/backups', { password: $('backup-password').value }); $('backup-password').value = ''; };
$('enroll').onclick = function () { if (window.chrome && window.chrome.webview) window.chrome.webview.postMessage({ action: 'select-enrollment' }); };
$('cutover').onclick = function () { if (window.chrome && window.chrome.webview) window.chrome.webview.postMessage({ action: 'independent-cutover', capability: state.capability }); };
$('label-print').onclick = printLabels;
$('camera').onclick = async function () {
  try { var media = await navigator.mediaDevices.getUserMedia({ video: true }); media.getTracks().forEach(function (t) { t.stop(); }); $('camera-result').textContent = 'دوربین در دسترس است.'; }
  catch (error) { $('camera-result').textContent = 'دوربین اجازه داده نشد: ' + error.name; }
};
show('ledger');
api('/api/state');
