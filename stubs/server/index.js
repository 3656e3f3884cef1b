// Stand-in for the BHotel server (not part of this code): Node http on port 3000 at HOST or 127.0.0.1,
// GET /manifest.json (PWA manifest) and / (a small page).
const http = require('http');
const host = process.env.HOST || '127.0.0.1', port = 3000;
const manifest = JSON.stringify({ name: 'BHotel', short_name: 'BHotel', start_url: '/', display: 'standalone' });
http.createServer((req, res) => {
  if (req.method === 'GET' && req.url === '/manifest.json') {
    res.writeHead(200, { 'Content-Type': 'application/manifest+json' }); res.end(manifest);
  } else if (req.method === 'GET' && req.url === '/') {
    res.writeHead(200, { 'Content-Type': 'text/html; charset=utf-8' });
    res.end('<!doctype html><link rel="manifest" href="/manifest.json"><title>BHotel</title><h1>BHotel</h1>\n');
  } else { res.writeHead(404); res.end(); }
}).listen(port, host, () => console.log('BHotel server on http://' + host + ':' + port));
