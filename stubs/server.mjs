// Stand-in for the studio's own server (server.mjs), a separate program that can't be had here.
// It serves only what the launcher calls: health, the studio's window and quit.
import { randomBytes } from 'node:crypto';
import { mkdirSync, writeFileSync } from 'node:fs';
import { createServer } from 'node:http';

const port = Number(process.env.BRATALIA_PORT);
const token = randomBytes(32).toString('hex');
mkdirSync('Data', { recursive: true });
writeFileSync('Data/session.key', token);

const server = createServer((request, response) => {
  const answer = (status, body) => {
    response.writeHead(status, { 'Content-Type': 'application/json' });
    response.end(JSON.stringify(body));
  };
  if (request.method === 'GET' && request.url === '/api/health') return answer(200, { app: 'bratalia-trial' });
  if (request.method !== 'POST' || !['/api/window', '/api/quit'].includes(request.url)) return answer(404, { error: 'not found' });
  let body = '';
  request.on('data', chunk => body += chunk);
  request.on('end', () => {
    let given;
    try { given = JSON.parse(body).token; } catch {}
    if (given !== token) return answer(403, { error: 'wrong token' });
    if (request.url === '/api/window') {
      console.log(`window: token accepted, opening the studio at http://127.0.0.1:${port}/`);
      return answer(200, { ok: true });
    }
    answer(200, { ok: true });
    response.on('finish', () => process.exit(0));
  });
});
server.listen(port, '127.0.0.1');

// The host closes standard input to end a Windows session's server.
if (process.argv.includes('--windows-session')) process.stdin.on('end', () => process.exit(0)).resume();
