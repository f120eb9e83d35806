// Injected by Boot into every document: gives the page on the host's own origin officeNative(body),
// a promise over the {id, body} -> {id, value} / {id, error} messages that OnMessage answers,
// officeNativeRead and officeNativeWrite over the host's chunked transfers, and in smoke runs
// officeNativeTest. The placeholders are filled in by Boot.
(function () {
  const origin = __OFFICE_ORIGIN__, margin = __OFFICE_MARGIN__, test = __OFFICE_TEST__;
  if (location.origin !== origin || window.top !== window || !window.chrome || !chrome.webview) return;
  let next = 1;
  const waiting = new Map();
  chrome.webview.addEventListener('message', event => {
    const reply = event.data;
    if (!reply || typeof reply.id !== 'number' || !waiting.has(reply.id)) return;
    const { resolve, reject } = waiting.get(reply.id);
    waiting.delete(reply.id);
    if ('error' in reply) reject(new Error(reply.error)); else resolve(reply.value);
  });
  window.officeNative = body => new Promise((resolve, reject) => {
    const id = next++;
    waiting.set(id, { resolve, reject });
    chrome.webview.postMessage({ id, body });
  });
  // The host's chunked transfers: a read comes back chunk by chunk; a write goes out in chunks of at
  // most 65536 characters, binary text as base64 of 49152-byte blocks, and is null when cancelled.
  window.officeNativeRead = async transfer => {
    let text = '';
    for (;;) { const chunk = await officeNative({ type: 'readChunk', token: transfer.nativeTransfer }); if (chunk.done) return text; text += chunk.text; }
  };
  window.officeNativeWrite = async (kind, name, text, binary) => {
    const begun = await officeNative({ type: 'beginWrite', kind, name });
    if (begun.cancelled) return null;
    let data = text;
    if (binary) { const bytes = new TextEncoder().encode(text); data = ''; for (let i = 0; i < bytes.length; i += 49152) data += btoa(String.fromCharCode(...bytes.subarray(i, i + 49152))); }
    for (let offset = 0; offset < data.length; offset += 65536)
      await officeNative({ type: 'writeChunk', token: begun.token, offset, text: data.slice(offset, offset + 65536) });
    return officeNative({ type: 'finishWrite', token: begun.token, length: data.length });
  };
  window.officeNativeMargin = margin;
  if (test) window.officeNativeTest = {
    result: result => officeNative({ type: 'testResult', result }),
    quit: () => officeNative({ type: 'testQuit' })
  };
})();
