// The local writing service of Margin Next: serves the Margin page on 127.0.0.1 at a free port,
// keeps the document in MARGIN_DATA_DIR, lists and versions scripts in the script folder, reads
// files that the host names, and ends when the host process (MARGIN_PARENT_PID) ends.
import http from 'node:http';
import fs from 'node:fs';
import path from 'node:path';
import { fileURLToPath } from 'node:url';

const here = path.dirname(fileURLToPath(import.meta.url));
const dataDir = process.env.MARGIN_DATA_DIR || here;
const documentFile = path.join(dataDir, 'document.json');
const pages = { '/': 'margin.html', '/margin.js': 'margin.js' };
const textFormats = ['.margin', '.json', '.txt', '.md', '.markdown', '.fountain', '.fdx', '.html', '.htm', '.xhtml'];

// The saved setting counts only when the host allows it; otherwise the host's folder stands.
function scriptFolder() {
  if (process.env.MARGIN_ALLOW_SCRIPT_SETTING === '1') {
    try { const saved = JSON.parse(fs.readFileSync(path.join(dataDir, 'script-folder.json'), 'utf8')).path; if (path.isAbsolute(saved || '')) return saved; } catch {}
  }
  return process.env.MARGIN_SCRIPT_FOLDER || path.join(dataDir, 'Scripts');
}

function list(folder) {
  try { return fs.readdirSync(folder, { withFileTypes: true }).filter(e => e.isFile()).map(e => e.name).sort(); } catch { return []; }
}

function writeAtomic(file, text) {
  const temporary = file + '.' + process.pid + '.tmp';
  fs.writeFileSync(temporary, text);
  fs.renameSync(temporary, file);
}

// Each saved document also lands in Versions under a new name; an existing copy is never replaced.
function keepVersion(doc) {
  const versions = path.join(scriptFolder(), 'Versions');
  fs.mkdirSync(versions, { recursive: true });
  const stamp = new Date().toISOString().replace(/[:.]/g, '-');
  const base = (doc.title || 'Untitled').replace(/[\\/:*?"<>|]/g, '_') + ' ' + stamp;
  for (let n = 1; ; n++) {
    try { fs.writeFileSync(path.join(versions, base + (n > 1 ? ' (' + n + ')' : '') + '.margin'), JSON.stringify(doc), { flag: 'wx' }); return; }
    catch (error) { if (error.code !== 'EEXIST') throw error; }
  }
}

function readDocument(file) {
  const extension = path.extname(file).toLowerCase();
  if (!textFormats.includes(extension)) throw new Error('Margin cannot read ' + path.basename(file) + ' here.');
  return { name: path.basename(file), text: fs.readFileSync(file, 'utf8') };
}

function body(request) {
  return new Promise((resolve, reject) => {
    let text = '';
    request.setEncoding('utf8');
    request.on('data', chunk => { text += chunk; });
    request.on('end', () => { try { resolve(text ? JSON.parse(text) : {}); } catch (error) { reject(error); } });
    request.on('error', reject);
  });
}

function send(response, status, value, type = 'application/json; charset=utf-8') {
  response.writeHead(status, { 'Content-Type': type, 'Cache-Control': 'no-store' });
  response.end(type.startsWith('application/json') ? JSON.stringify(value) : value);
}

const server = http.createServer(async (request, response) => {
  const url = new URL(request.url, 'http://127.0.0.1');
  try {
    if (request.method === 'GET' && pages[url.pathname])
      return send(response, 200, fs.readFileSync(path.join(here, pages[url.pathname])), pages[url.pathname].endsWith('.js') ? 'text/javascript; charset=utf-8' : 'text/html; charset=utf-8');
    if (url.pathname === '/api/document' && request.method === 'GET')
      return send(response, 200, fs.existsSync(documentFile) ? JSON.parse(fs.readFileSync(documentFile, 'utf8')) : { title: 'Untitled', text: '' });
    if (url.pathname === '/api/document' && request.method === 'PUT') {
      const doc = await body(request);
      if (typeof doc.text !== 'string') return send(response, 400, { error: 'The document has no text.' });
      fs.mkdirSync(dataDir, { recursive: true });
      writeAtomic(documentFile, JSON.stringify({ title: String(doc.title || 'Untitled'), text: doc.text }));
      keepVersion({ title: String(doc.title || 'Untitled'), text: doc.text });
      return send(response, 200, { saved: true });
    }
    if (url.pathname === '/api/scripts' && request.method === 'GET') {
      const folder = scriptFolder();
      return send(response, 200, { folder, inbox: list(path.join(folder, 'Inbox')), versions: list(path.join(folder, 'Versions')) });
    }
    if (url.pathname === '/api/script' && request.method === 'GET') {
      const part = url.searchParams.get('part') === 'inbox' ? 'Inbox' : 'Versions', name = path.basename(url.searchParams.get('name') || '');
      return send(response, 200, readDocument(path.join(scriptFolder(), part, name)));
    }
    if (url.pathname === '/api/open' && request.method === 'POST') return send(response, 200, readDocument((await body(request)).path));
    send(response, 404, { error: 'Not found.' });
  } catch (error) { send(response, 500, { error: error.message }); }
});

server.listen(0, '127.0.0.1', () => {
  console.log('MARGIN_READY ' + JSON.stringify({ url: 'http://127.0.0.1:' + server.address().port }));
});

const parent = Number(process.env.MARGIN_PARENT_PID);
if (parent) setInterval(() => { try { process.kill(parent, 0); } catch { process.exit(0); } }, 1000).unref();
