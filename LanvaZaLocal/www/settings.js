// Desktop auto-import, and stopping the decoder.
const watchBox = document.getElementById('watch');
let watchTimer = null;

function stopWatching() {
  clearInterval(watchTimer);
  watchTimer = null;
  watchBox.checked = false;
}

// An imported replay is saved like an import; an error has stopped the decoder's watcher, so it turns off.
function watchReply(reply) {
  say(reply.error || reply.message);
  if (reply.status === 'imported') save(reply.fingerprint, reply.summary);
  if (reply.error) stopWatching();
}

watchBox.addEventListener('change', async () => {
  if (!watchBox.checked) {
    stopWatching();
    watchReply(await post('/api/watch/stop'));
    return;
  }
  const reply = await post('/api/watch/start');
  watchReply(reply);
  if (!reply.error) watchTimer = setInterval(async () => watchReply(await post('/api/watch/tick', JSON.stringify(fingerprints().slice(0, 60)))), 5000);
});

document.getElementById('stop').addEventListener('click', async () => {
  const reply = await post('/api/stop');
  stopWatching();
  say(reply.error || 'The decoder has stopped. Start LanvaZa again to import more replays.');
});
