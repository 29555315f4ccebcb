// Pairing with the website: the decoder gives a code that the user copies into the website.
document.getElementById('pair').addEventListener('click', async () => {
  const reply = await post('/api/website-pair');
  document.getElementById('pair-code').textContent = reply.code || '';
  say(reply.error || 'Copy the pairing code into the website within five minutes.');
});
