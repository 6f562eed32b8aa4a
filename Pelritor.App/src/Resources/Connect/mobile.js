// The phone's page: pairs with the PIN (the server sets the pelritor_token cookie), then shows the
// messages and the shared folder, kept current over /ws.
(() => {
  let strings = {};
  const t = k => strings[k] || k;
  const seen = new Set();
  const $ = id => document.getElementById(id);

  function applyStrings() {
    for (const el of document.querySelectorAll('[data-i18n]')) el.textContent = t(el.dataset.i18n);
    for (const el of document.querySelectorAll('[data-i18n-placeholder]')) el.placeholder = t(el.dataset.i18nPlaceholder);
  }

  function addMessage(m) {
    if (seen.has(m.id)) return;
    seen.add(m.id);
    const li = document.createElement('li');
    li.className = m.from === 'pc' ? 'pc' : 'phone';
    const meta = document.createElement('div');
    meta.className = 'meta';
    meta.textContent = t(m.from === 'pc' ? 'connect.sender_pc' : 'connect.sender_phone') + ' · ' + new Date(m.timestamp).toLocaleTimeString();
    const text = document.createElement('div');
    text.textContent = m.text;
    const copy = document.createElement('button');
    copy.textContent = t('connect.copy');
    copy.onclick = async () => { await navigator.clipboard?.writeText(m.text); copy.textContent = t('connect.copied'); };
    li.append(meta, text, copy);
    $('messages').prepend(li);
    $('no-messages').hidden = true;
  }

  function connectSocket() {
    const ws = new WebSocket((location.protocol === 'https:' ? 'wss://' : 'ws://') + location.host + '/ws');
    ws.onmessage = e => {
      const data = JSON.parse(e.data);
      if (data.type === 'init') {
        data.history.forEach(addMessage);
        SharedFiles.render(data.files, data.usage);
      } else if (data.type === 'message') {
        addMessage(data.message);
      } else if (data.type === 'files-changed') {
        SharedFiles.refresh();
      } else if (data.type === 'device-disconnected') {
        ended();
      }
    };
    ws.onclose = e => {
      if (e.code === 4001) ended();
      else setTimeout(async () => { if ((await fetch('/api/auth/check')).ok) connectSocket(); else ended(); }, 3000);
    };
  }

  function ended() {
    $('app').hidden = true;
    $('ended').hidden = false;
    $('ended').textContent = 'The session has ended.';
  }

  async function showApp(deviceName) {
    $('pair').hidden = true;
    $('app').hidden = false;
    $('device').textContent = deviceName || '';
    const r = await fetch('/api/history');
    if (r.ok) (await r.json()).forEach(addMessage);
    await SharedFiles.refresh();
    connectSocket();
  }

  $('pair-form').addEventListener('submit', async e => {
    e.preventDefault();
    const r = await fetch('/api/pair/pin', {
      method: 'POST',
      headers: { 'Content-Type': 'application/json' },
      body: JSON.stringify({ pin: $('pin').value.replace(/\s/g, ''), deviceName: navigator.userAgent })
    });
    const data = await r.json().catch(() => ({}));
    if (r.ok) {
      $('pair-error').textContent = '';
      showApp(data.name);
    } else {
      $('pair-error').textContent = data.error === 'locked_out'
        ? 'Too many attempts: wait ' + data.seconds + ' s.'
        : 'Wrong PIN' + (data.attemptsLeft !== undefined ? ' (' + data.attemptsLeft + ' left)' : '') + '.';
    }
  });

  $('send-form').addEventListener('submit', async e => {
    e.preventDefault();
    const text = $('message').value;
    if (!text.trim()) return;
    const r = await fetch('/api/send', {
      method: 'POST',
      headers: { 'Content-Type': 'application/json' },
      body: JSON.stringify({ text })
    });
    if (r.ok) {
      $('message').value = '';
      addMessage((await r.json()).message);
    }
  });

  for (const tab of document.querySelectorAll('.tab')) {
    tab.addEventListener('click', () => {
      for (const other of document.querySelectorAll('.tab')) other.classList.toggle('active', other === tab);
      $('tab-text').hidden = tab.dataset.tab !== 'text';
      $('tab-files').hidden = tab.dataset.tab !== 'files';
    });
  }

  (async () => {
    strings = await (await fetch('/api/strings')).json().catch(() => ({}));
    applyStrings();
    SharedFiles.init(strings);
    const r = await fetch('/api/auth/check');
    if (r.ok) showApp((await r.json()).deviceName);
    else $('pair').hidden = false;
  })();
})();
