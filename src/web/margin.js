// The Margin Next page: one document in #editor, kept by the local writing service; the host's
// commands open, export, print, hold the file and manage the script folder.
'use strict';
const editor = document.getElementById('editor'), title = document.getElementById('title'), status = document.getElementById('status');
const say = text => { status.textContent = text; };
const formats = ['.margin', '.json', '.txt', '.md', '.markdown', '.fountain', '.fdx', '.html', '.htm', '.xhtml'];
let dirty = false, saving = Promise.resolve();

async function api(method, url, body) {
  const response = await fetch(url, { method, headers: { 'Content-Type': 'application/json' }, body: body && JSON.stringify(body) });
  const value = await response.json();
  if (!response.ok) throw new Error(value.error);
  return value;
}

function show(doc) { title.value = doc.title || 'Untitled'; editor.value = doc.text || ''; }

// Turns a file of one of the text formats into a document; other formats are refused.
function open(name, text) {
  const dot = name.lastIndexOf('.'), extension = dot < 0 ? '' : name.slice(dot).toLowerCase(), base = dot < 0 ? name : name.slice(0, dot);
  if (!formats.includes(extension)) throw new Error('Margin cannot read ' + name + ' here.');
  let doc = { title: base, text };
  if (extension === '.margin' || extension === '.json') { try { const data = JSON.parse(text); if (typeof data.text === 'string') doc = { title: data.title || base, text: data.text }; } catch {} }
  else if (extension === '.fdx') doc.text = [...new DOMParser().parseFromString(text, 'application/xml').querySelectorAll('Paragraph')].map(p => p.textContent).join('\n');
  else if (extension !== '.txt' && extension !== '.md' && extension !== '.markdown' && extension !== '.fountain') doc.text = new DOMParser().parseFromString(text, 'text/html').body.textContent.trim();
  show(doc); dirty = true; say('Opened ' + name + '.');
  return { name, characters: doc.text.length };
}

function save() {
  return saving = saving.catch(() => {}).then(async () => {
    dirty = false;
    try { await api('PUT', '/api/document', { title: title.value, text: editor.value }); say('Saved.'); await loadScripts(); }
    catch (error) { dirty = true; say(error.message); throw error; }
  });
}

async function loadScripts() {
  const scripts = await api('GET', '/api/scripts'), select = document.getElementById('scripts');
  document.getElementById('folder').textContent = scripts.folder;
  select.length = 1;
  for (const [part, names] of [['inbox', scripts.inbox], ['versions', scripts.versions]])
    for (const name of names) select.add(new Option((part === 'inbox' ? 'Inbox: ' : 'Versions: ') + name, part + '/' + name));
}

window.officeNativeImport = async transfer => {
  const raw = await officeNativeRead(transfer);
  const text = transfer.binary ? new TextDecoder().decode(Uint8Array.from(atob(raw), ch => ch.charCodeAt(0))) : raw;
  try { return open(transfer.name, text.replace(/^\ufeff/, '')); } catch (error) { say(error.message); throw error; }
};
const flush = async () => { await saving.catch(() => {}); if (dirty) await save(); return true; };
window.marginDesktopPrint = () => officeNative({ type: 'print' }).catch(error => say(error.message));
window.margin = {
  takeOpenFile: async path => { try { const file = await api('POST', '/api/open', { path }); open(file.name, file.text); } catch (error) { say(error.message); } },
  scriptFolderChanged: () => loadScripts().catch(error => say(error.message))
};

const actions = {
  new() { show({ title: 'Untitled', text: '' }); dirty = true; editor.focus(); },
  async open() { const picked = await officeNative({ type: 'open' }); if (picked) await officeNativeImport(picked); },
  save,
  async export() {
    const name = title.value.replace(/[\\/:*?"<>|]/g, '_') + '.margin';
    const done = await officeNativeWrite('export', name, JSON.stringify({ title: title.value, text: editor.value }), true);
    say(done ? 'Saved a copy as ' + done.name + '.' : 'Save a copy was cancelled.');
  },
  print: () => marginDesktopPrint(),
  undo() { editor.focus(); document.execCommand('undo'); },
  redo() { editor.focus(); document.execCommand('redo'); },
  find() {
    const wanted = document.getElementById('find').value; if (!wanted) { document.getElementById('find').focus(); return; }
    let at = editor.value.indexOf(wanted, editor.selectionEnd); if (at < 0) at = editor.value.indexOf(wanted);
    if (at < 0) { say('Not found.'); return; }
    editor.focus(); editor.setSelectionRange(at, at + wanted.length); say('Found.');
  }
};
for (const button of document.querySelectorAll('[data-action]')) button.addEventListener('click', () => Promise.resolve().then(() => actions[button.dataset.action]()).catch(error => say(error.message)));
for (const button of document.querySelectorAll('[data-part]')) button.addEventListener('click', () => officeNative({ type: 'openScriptFolder', part: button.dataset.part }).catch(error => say(error.message)));
document.getElementById('chooseFolder').addEventListener('click', async () => {
  try { const folder = await officeNative({ type: 'chooseScriptFolder' }); if (folder) { say('Scripts now go to ' + folder + '.'); await loadScripts(); } } catch (error) { say(error.message); }
});
document.getElementById('scripts').addEventListener('change', async event => {
  const value = event.target.value; if (!value) return;
  const slash = value.indexOf('/');
  try { const file = await api('GET', '/api/script?part=' + value.slice(0, slash) + '&name=' + encodeURIComponent(value.slice(slash + 1))); open(file.name, file.text); } catch (error) { say(error.message); }
  event.target.value = '';
});
document.getElementById('font').addEventListener('change', event => { editor.style.fontFamily = JSON.stringify(event.target.value); });
document.getElementById('language').addEventListener('change', async event => {
  try { await officeNative({ type: 'setSpellingLanguage', language: event.target.value }); editor.lang = event.target.value; say('Spelling: ' + event.target.value + '.'); } catch (error) { say(error.message); }
});
document.getElementById('hold').addEventListener('change', event => officeNative({ type: 'holdFile', on: event.target.checked }).catch(error => say(error.message)));
editor.addEventListener('input', () => { dirty = true; });
title.addEventListener('input', () => { dirty = true; });

(async () => {
  try {
    show(await api('GET', '/api/document'));
    const fonts = document.getElementById('font');
    for (const name of await officeNative({ type: 'installedFonts' })) fonts.add(new Option(name, name));
    await loadScripts();
  } catch (error) { say(error.message); }
  editor.focus();
  // The host takes the page as ready once this exists.
  window.marginDesktopFlush = flush;
})();
