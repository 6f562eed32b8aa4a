// The shared folder on the phone's page: the list from /api/files, downloads and previews by id,
// and uploads to /api/upload (a folder's files keep their paths).
const SharedFiles = (() => {
  let t = k => k;

  function size(bytes) {
    const units = ['B', 'KB', 'MB', 'GB'];
    let i = 0;
    while (bytes >= 1024 && i < units.length - 1) { bytes /= 1024; i++; }
    return (i === 0 ? bytes : bytes.toFixed(1)) + ' ' + units[i];
  }

  function render(files, usage) {
    const list = document.getElementById('files');
    list.replaceChildren();
    document.getElementById('no-files').hidden = files.length > 0;
    for (const f of files) {
      const li = document.createElement('li');
      const meta = document.createElement('div');
      meta.className = 'meta';
      meta.textContent = size(f.size) + ' · ' + t(f.sender === 'pc' ? 'connect.sender_pc' : 'connect.sender_phone');
      const name = document.createElement('div');
      name.textContent = f.relativePath;
      const view = document.createElement('a');
      view.href = '/preview/' + encodeURIComponent(f.id);
      view.target = '_blank';
      view.textContent = t('connect.view');
      const get = document.createElement('a');
      get.href = '/download/' + encodeURIComponent(f.id);
      get.textContent = '⬇';
      li.append(meta, name, view, get);
      list.append(li);
    }
    if (usage) document.getElementById('usage').textContent = size(usage.used) + ' / ' + size(usage.limit);
  }

  async function refresh() {
    const r = await fetch('/api/files');
    if (!r.ok) return;
    const data = await r.json();
    render(data.files, data.usage);
  }

  async function upload(fileList) {
    for (const file of fileList) {
      const form = new FormData();
      form.append('file', file, file.name);
      form.append('relativePath', file.webkitRelativePath || file.name);
      const r = await fetch('/api/upload', { method: 'POST', body: form });
      if (!r.ok) {
        const body = await r.json().catch(() => ({}));
        alert(file.name + ': ' + (body.error || r.status));
      }
    }
    await refresh();
  }

  function init(strings) {
    t = k => strings[k] || k;
    for (const id of ['upload-files', 'upload-folder']) {
      const input = document.getElementById(id);
      input.addEventListener('change', async () => { await upload(input.files); input.value = ''; });
    }
  }

  return { init, render, refresh };
})();
