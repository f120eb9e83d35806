// The CELLBLOCK page: a library of workbooks, each with sheets of text cells, kept in the host's
// workbooks.json through its chunked transfers.
'use strict';
let library = { books: [], activeId: null }, sheetIndex = 0, at = { r: 0, c: 0 }, dirty = false, editing = null;
const undo = [], redo = [], grid = document.getElementById('grid'), status = document.getElementById('status');
const book = () => library.books.find(b => b.id === library.activeId);
const sheet = () => book().sheets[sheetIndex];
const say = text => { status.textContent = text; };
const newBook = (name, sheets) => ({ id: Date.now().toString(36) + Math.random().toString(36).slice(2), name, sheets: sheets && sheets.length ? sheets : [{ name: 'Sheet1', rows: [] }] });
const columnName = c => (c >= 26 ? columnName(Math.floor(c / 26) - 1) : '') + String.fromCharCode(65 + c % 26);

function cell(r, c) { const row = sheet().rows[r]; return row && row[c] != null ? String(row[c]) : ''; }
function setCell(r, c, text) { const rows = sheet().rows; while (rows.length <= r) rows.push([]); while (rows[r].length <= c) rows[r].push(''); rows[r][c] = text; dirty = true; }
function remember() { undo.push(JSON.stringify(library)); redo.length = 0; }
function restore(from, to) { if (!from.length) return; to.push(JSON.stringify(library)); library = JSON.parse(from.pop()); sheetIndex = 0; dirty = true; editing = null; render(); }

function render() {
  const books = document.getElementById('books'), sheets = document.getElementById('sheets');
  books.innerHTML = ''; for (const b of library.books) books.add(new Option(b.name, b.id, false, b.id === library.activeId));
  sheets.innerHTML = ''; book().sheets.forEach((s, i) => sheets.add(new Option(s.name, i, false, i === sheetIndex)));
  const rows = Math.max(20, sheet().rows.length + 2), columns = Math.max(8, ...sheet().rows.map(r => r.length + 1));
  let html = '<tr><th></th>' + Array.from({ length: columns }, (_, c) => '<th>' + columnName(c) + '</th>').join('') + '</tr>';
  for (let r = 0; r < rows; r++) {
    html += '<tr><th>' + (r + 1) + '</th>';
    for (let c = 0; c < columns; c++) html += '<td data-r="' + r + '" data-c="' + c + '"' + (r === at.r && c === at.c ? ' class="selected"' : '') + '></td>';
    html += '</tr>';
  }
  grid.innerHTML = html;
  for (const td of grid.querySelectorAll('td')) td.textContent = cell(+td.dataset.r, +td.dataset.c);
}

function select(r, c) { at = { r: Math.max(0, r), c: Math.max(0, c) }; editing = null; render(); }

let saving = Promise.resolve(true);
function save() {
  return saving = saving.catch(() => {}).then(async () => {
    const text = JSON.stringify(library); dirty = false;
    try { await officeNativeWrite('save', 'workbooks.json', text, false); say('Saved.'); return true; }
    catch (error) { dirty = true; say(error.message); throw error; }
  });
}

function parseDelimited(text, separator) {
  const rows = [[]]; let field = '', quoted = false;
  for (let i = 0; i < text.length; i++) {
    const ch = text[i];
    if (quoted) { if (ch === '"' && text[i + 1] === '"') { field += '"'; i++; } else if (ch === '"') quoted = false; else field += ch; }
    else if (ch === '"' && field === '') quoted = true;
    else if (ch === separator) { rows[rows.length - 1].push(field); field = ''; }
    else if (ch === '\n' || ch === '\r') { if (ch === '\r' && text[i + 1] === '\n') i++; rows[rows.length - 1].push(field); field = ''; rows.push([]); }
    else field += ch;
  }
  rows[rows.length - 1].push(field);
  if (rows.length > 1 && rows[rows.length - 1].join('') === '') rows.pop();
  return rows;
}

window.officeNativeImport = async transfer => {
  const raw = await officeNativeRead(transfer), name = transfer.name, extension = name.slice(name.lastIndexOf('.')).toLowerCase();
  const bytes = transfer.binary ? Uint8Array.from(atob(raw), ch => ch.charCodeAt(0)) : new TextEncoder().encode(raw);
  const text = () => new TextDecoder().decode(bytes).replace(/^\ufeff/, '');
  const title = name.slice(0, name.lastIndexOf('.')) || name;
  let sheets;
  if (extension === '.cellblock') { const data = JSON.parse(text()); sheets = data.sheets; }
  else if (extension === '.csv' || extension === '.tsv') sheets = [{ name: 'Sheet1', rows: parseDelimited(text(), extension === '.csv' ? ',' : '\t') }];
  else if (extension === '.xlsx') {
    if (!window.XLSX) throw new Error('The workbook reader is missing.');
    const workbook = XLSX.read(bytes, { type: 'array' });
    sheets = workbook.SheetNames.map(n => ({ name: n, rows: XLSX.utils.sheet_to_json(workbook.Sheets[n], { header: 1, raw: false, defval: '' }) }));
  } else throw new Error('This file type cannot be opened in CELLBLOCK.');
  if (!Array.isArray(sheets) || !sheets.length) throw new Error('That workbook has no sheets.');
  remember();
  const added = newBook(title, sheets.map((s, i) => ({ name: String(s.name || 'Sheet' + (i + 1)), rows: (s.rows || []).map(r => r.map(v => v == null ? '' : String(v))) })));
  library.books.push(added); library.activeId = added.id; sheetIndex = 0; dirty = true; select(0, 0);
  say('Opened ' + name + '.');
  return { name: added.name, sheets: added.sheets.length, rows: added.sheets[0].rows.length };
};

const actions = {
  new() { remember(); const b = newBook('Book ' + (library.books.length + 1)); library.books.push(b); library.activeId = b.id; sheetIndex = 0; dirty = true; select(0, 0); },
  async open() { const picked = await officeNative({ type: 'open' }); if (picked) await officeNativeImport(picked); },
  save,
  async export() { const b = book(), done = await officeNativeWrite('export', b.name.replace(/[\\/:*?"<>|]/g, '_') + '.cellblock', JSON.stringify({ name: b.name, sheets: b.sheets }), true); say(done ? 'Saved a copy as ' + done.name + '.' : 'Save a copy was cancelled.'); return done; },
  print() { return officeNative({ type: 'print' }); },
  undo() { restore(undo, redo); },
  redo() { restore(redo, undo); }
};
const run = name => Promise.resolve().then(() => actions[name]()).catch(error => { say(error.message); throw error; });
window.cellblockCommand = command => { if (!actions[command]) throw new Error('Unknown command.'); return run(command); };
window.cellblockFlush = async () => { await saving.catch(() => {}); if (dirty) await save(); return true; };
window.cellblockCommitCut = () => { remember(); setCell(at.r, at.c, ''); render(); return true; };
for (const button of document.querySelectorAll('[data-action]')) button.addEventListener('click', () => run(button.dataset.action).catch(() => {}));

document.querySelector('[data-office=find]').addEventListener('click', () => {
  const wanted = document.getElementById('find').value.toLowerCase(); if (!wanted) { document.getElementById('find').focus(); return; }
  const rows = sheet().rows, start = at.r * 100000 + at.c; let found = null;
  rows.forEach((row, r) => row.forEach((v, c) => { const key = r * 100000 + c; if (String(v).toLowerCase().includes(wanted) && (!found || (key > start) !== (found.key > start) ? key > start : key < found.key)) found = { r, c, key }; }));
  if (found) { select(found.r, found.c); grid.focus(); say('Found in ' + columnName(found.c) + (found.r + 1) + '.'); } else say('Not found.');
});
document.getElementById('books').addEventListener('change', e => { library.activeId = e.target.value; sheetIndex = 0; select(0, 0); });
document.getElementById('sheets').addEventListener('change', e => { sheetIndex = +e.target.value; select(0, 0); });
grid.addEventListener('mousedown', e => { const td = e.target.closest('td'); if (td) { select(+td.dataset.r, +td.dataset.c); grid.focus(); e.preventDefault(); } });
grid.addEventListener('keydown', e => {
  if (e.ctrlKey || e.metaKey || e.altKey) return;
  const moves = { ArrowUp: [-1, 0], ArrowDown: [1, 0], Enter: [1, 0], ArrowLeft: [0, -1], ArrowRight: [0, 1], Tab: [0, 1] };
  if (moves[e.key]) { select(at.r + moves[e.key][0], at.c + moves[e.key][1]); e.preventDefault(); return; }
  const key = at.r + ',' + at.c;
  if (e.key.length === 1 || e.key === 'Backspace' || e.key === 'Delete') {
    if (editing !== key) { remember(); editing = key; }
    const old = cell(at.r, at.c);
    setCell(at.r, at.c, e.key === 'Delete' ? '' : e.key === 'Backspace' ? old.slice(0, -1) : old + e.key);
    grid.querySelector('td.selected').textContent = cell(at.r, at.c);
    e.preventDefault();
  }
});
grid.addEventListener('copy', e => {
  const text = cell(at.r, at.c), html = document.createElement('td'); html.textContent = text;
  e.clipboardData.setData('text/plain', text); e.clipboardData.setData('text/html', '<table><tr>' + html.outerHTML + '</tr></table>'); e.preventDefault();
});
grid.addEventListener('paste', e => {
  const text = e.clipboardData.getData('text/plain'); if (!text) return;
  e.preventDefault(); remember();
  parseDelimited(text.replace(/\r?\n$/, ''), '\t').forEach((row, r) => row.forEach((v, c) => setCell(at.r + r, at.c + c, v)));
  render();
});

(async () => {
  try {
    const loaded = await officeNative({ type: 'load' });
    library = loaded && loaded.nativeTransfer ? JSON.parse(await officeNativeRead(loaded)) : loaded;
  } catch (error) { say(error.message); }
  if (!library || !Array.isArray(library.books)) library = { books: [], activeId: null };
  if (!library.books.length) library.books.push(newBook('Book 1'));
  if (!book()) library.activeId = library.books[0].id;
  render(); grid.focus();
  window.cellblockReady = true;
})();

// Live data: one RTD topic at a time, polled once a second until it ends.
let rtdToken = null, rtdTimer = null;
const rtdShow = answer => { document.getElementById('rtdValue').textContent = 'error' in answer ? answer.error : String(answer.value); };
async function rtdStop() {
  clearInterval(rtdTimer); rtdTimer = null;
  if (rtdToken) { const token = rtdToken; rtdToken = null; await officeNative({ type: 'stopRTD', token }); }
}
document.getElementById('rtdStart').addEventListener('click', async () => {
  try {
    await rtdStop();
    const answer = await officeNative({ type: 'startRTD', program: document.getElementById('rtdProgram').value, server: '', topics: document.getElementById('rtdTopics').value.split(',').map(t => t.trim()) });
    rtdToken = answer.token; rtdShow(answer);
    rtdTimer = setInterval(async () => {
      for (const update of await officeNative({ type: 'refreshRTD' }))
        if (update.token === rtdToken) { if (update.disconnected) { rtdToken = null; rtdStop(); say('The live data source disconnected.'); } else rtdShow(update); }
    }, 1000);
  } catch (error) { say(error.message); }
});
document.getElementById('rtdStop').addEventListener('click', () => rtdStop().catch(error => say(error.message)));

// Feedback, kept by the host in its FeedbackReports folder when it marks this page.
const feedbackWaiting = new Map();
chrome.webview.addEventListener('message', event => {
  const reply = event.data;
  if (!reply || !feedbackWaiting.has(reply.feedbackReply)) return;
  const { resolve, reject } = feedbackWaiting.get(reply.feedbackReply);
  feedbackWaiting.delete(reply.feedbackReply);
  if ('error' in reply) reject(new Error(reply.error)); else resolve(reply.value);
});
const feedback = report => new Promise((resolve, reject) => { const id = crypto.randomUUID(); feedbackWaiting.set(id, { resolve, reject }); chrome.webview.postMessage({ feedbackRequest: id, report }); });
async function listFeedback() {
  const list = document.getElementById('feedbackList'); list.innerHTML = '';
  for (const report of (await feedback({})).reports) { const item = document.createElement('li'); item.textContent = report.kind + (report.name ? ' · ' + report.name : '') + ' · ' + report.at + ': ' + report.message; list.append(item); }
}
document.getElementById('feedbackSend').addEventListener('click', async () => {
  try {
    await feedback({ kind: document.getElementById('feedbackKind').value, name: document.getElementById('feedbackName').value, message: document.getElementById('feedbackText').value });
    document.getElementById('feedbackText').value = ''; await listFeedback(); say('Feedback saved.');
  } catch (error) { say(error.message); }
});
if (window.suiteFeedbackDesktop) { document.getElementById('feedback').hidden = false; listFeedback().catch(error => say(error.message)); }
