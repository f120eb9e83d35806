// Injected by Boot into every document: gives the page on the host's own origin officeNative(body),
// a promise over the {id, body} -> {id, value} / {id, error} messages that OnMessage answers, and in
// smoke runs officeNativeTest. The placeholders are filled in by Boot.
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
  window.officeNativeMargin = margin;
  if (test) window.officeNativeTest = {
    result: result => officeNative({ type: 'testResult', result }),
    quit: () => officeNative({ type: 'testQuit' })
  };
})();
