// Import, history and the match view. The decoder puts its session token into this page's meta, and
// every POST sends it back.
const token = document.querySelector('meta[name="lanvaza-local-token"]').content;
const storageKey = 'lanvaza-history';

function post(path, body) {
  return fetch(path, { method: 'POST', headers: { 'X-LanvaZa-Token': token }, body })
    .then(response => response.text())
    .then(text => { try { return JSON.parse(text); } catch { return { error: text }; } })
    .catch(() => ({ error: 'The decoder is not answering. Start LanvaZa again.' }));
}

function say(text) {
  const log = document.getElementById('log');
  log.prepend(el('li', text));
}

function el(tag, text) {
  const node = document.createElement(tag);
  if (text !== undefined) node.textContent = text;
  return node;
}

// The saved matches, keyed by the SHA-256 of the replay's bytes, so a replay saved again replaces its entry.
function history() {
  return JSON.parse(localStorage.getItem(storageKey) || '{}');
}

function fingerprints() {
  return Object.entries(history()).sort((a, b) => b[1].savedAt - a[1].savedAt).map(([fingerprint]) => fingerprint);
}

function save(fingerprint, analysis) {
  const saved = history();
  saved[fingerprint] = { savedAt: Date.now(), analysis };
  localStorage.setItem(storageKey, JSON.stringify(saved));
  listHistory();
  show(analysis);
}

function listHistory() {
  const saved = history();
  document.getElementById('history').replaceChildren(...fingerprints().map(fingerprint => {
    const analysis = saved[fingerprint].analysis;
    const item = el('li');
    const button = el('button', `${analysis.name} · ${outcome(analysis)} · ${new Date(analysis.recordingSavedAt ?? saved[fingerprint].savedAt).toLocaleString()}`);
    button.addEventListener('click', () => show(analysis));
    item.append(button);
    return item;
  }));
}

const outcome = analysis => analysis.outcome === 'victory' ? 'Victory' : 'Recording ended';
const clock = seconds => seconds == null ? '' : `${Math.floor(seconds / 60)}:${String(Math.floor(seconds % 60)).padStart(2, '0')}`;

function table(headings, rows) {
  const node = el('table');
  const head = el('tr');
  head.append(...headings.map(heading => el('th', heading)));
  node.append(head, ...rows.map(row => {
    const line = el('tr');
    line.append(...row.map(cell => el('td', cell == null ? '' : String(cell))));
    return line;
  }));
  return node;
}

function show(analysis) {
  const name = Object.fromEntries(analysis.players.map(player => [player.id, player.name]));
  const stats = analysis.matchStats;
  const chests = analysis.chestTracking;
  const chestImage = el('img');
  chestImage.src = 'chest-glow-cyan.png';
  chestImage.alt = '';
  const chestLine = el('p');
  chestLine.append(chestImage, `${chests.observedOpenings ?? 0} chests opened: ` +
    (Object.entries(chests.byKind).map(([kind, count]) => `${kind} ${count}`).join(', ') || 'none') +
    ` (${chests.initiallyLootedExcluded} already looted when first seen, not counted)`);
  const fights = [
    ...analysis.events.map(event => [event.time, 'Elimination', name[event.killer], name[event.victim], event.weapon]),
    ...analysis.knocks.map(knock => [knock.time, 'Knock', name[knock.killer], name[knock.victim], knock.weapon])
  ].sort((a, b) => a[0] - b[0]).map(([time, ...rest]) => [clock(time), ...rest]);
  const yes = flag => flag ? 'yes' : '';
  document.getElementById('match').replaceChildren(
    el('h2', analysis.name),
    el('p', `${analysis.mode} · ${outcome(analysis)} · finish ${analysis.recordedFinish ?? 'unknown'} · ${clock(analysis.duration)}`),
    table(['Eliminations', 'Assists', 'Damage to players', 'Damage taken', 'Accuracy', 'Revives', 'Structure damage'], stats
      ? [[stats.eliminations, stats.assists, stats.playerDamage, stats.damageTaken, `${Math.round(stats.accuracy * 100)}%`, stats.revives, stats.structureDamage]] : []),
    el('h3', 'Chests'), chestLine,
    el('h3', 'Players'),
    table(['Name', 'Team', 'Platform', 'Bot', 'Anonymous', 'Placement', 'Death'], analysis.players.map(player =>
      [player.name + (player.id === analysis.perspectiveId ? ' (recording)' : ''), player.team, player.platform, yes(player.bot), yes(player.anonymous), player.placement, clock(player.death)])),
    el('h3', 'Eliminations and knocks'),
    table(['Time', 'Event', 'By', 'Player', 'Weapon'], fights),
    el('h3', 'Returns'),
    table(['Time', 'Type'], analysis.returns.map(back => [clock(back.time), back.type]))
  );
  document.getElementById('match').hidden = false;
}

function hex(buffer) {
  return Array.from(new Uint8Array(buffer), byte => byte.toString(16).padStart(2, '0')).join('');
}

document.getElementById('files').addEventListener('change', async event => {
  for (const file of event.target.files) {
    say(`Decoding ${file.name}…`);
    const bytes = await file.arrayBuffer();
    const fingerprint = hex(await crypto.subtle.digest('SHA-256', bytes));
    const name = file.name.replace(/\.[^.]*$/, '');
    const reply = await post(`/api/analyse?name=${encodeURIComponent(name)}&modified=${file.lastModified}`, bytes);
    if (reply.error) { say(`${file.name}: ${reply.error}`); continue; }
    save(fingerprint, reply);
    say(`Imported ${file.name}.`);
  }
  event.target.value = '';
});

listHistory();
