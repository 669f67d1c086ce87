import assert from 'node:assert/strict';
import { execFileSync } from 'node:child_process';
import { appendFileSync, cpSync, existsSync, rmSync } from 'node:fs';
import { createServer } from 'node:http';
import { join } from 'node:path';
import { after, test } from 'node:test';
import { built, health, home, mono, waitFor } from './helpers.mjs';

const studio = join(home, 'studio');
cpSync(built('studio'), studio, { recursive: true });
const launcher = join(studio, 'BrataLia-Trial.exe');
after(() => mono(launcher, ['--stop']).exit);

test('no argument starts the studio and asks for its window with the session token', async () => {
  const run = mono(launcher, []);
  assert.equal(await run.exit, 0);
  await waitFor(() => run.output.includes('window: token accepted'), 5000);
});

test('--stop asks the studio to quit and waits until it is gone', async () => {
  assert.ok(await health());
  assert.equal(await mono(launcher, ['--stop']).exit, 0);
  assert.equal(await health(), null);
});

test('--no-browser starts the studio, which writes its session key', async () => {
  rmSync(join(studio, 'Data'), { recursive: true, force: true });
  assert.equal(await mono(launcher, ['--no-browser']).exit, 0);
  assert.match(await health(), /"app":"bratalia-trial"/);
  assert.ok(existsSync(join(studio, 'Data', 'session.key')));
  await mono(launcher, ['--stop']).exit;
});

test('--no-browser fails with 1 when another program answers on the port without the marker', async () => {
  const other = createServer((request, response) => response.end('{"app":"other"}')).listen(4553, '127.0.0.1');
  try {
    assert.equal(await mono(launcher, ['--no-browser']).exit, 1);
  } finally {
    other.close();
  }
});

test('--host refuses a studio folder whose server.mjs was edited, and starts no node', async () => {
  const edited = join(home, 'edited');
  cpSync(studio, edited, { recursive: true });
  rmSync(join(edited, 'Data'), { recursive: true, force: true });
  appendFileSync(join(edited, 'server.mjs'), '// edited\n');
  assert.equal(await mono(join(edited, 'BrataLia-Trial.exe'), ['--host', '--no-browser']).exit, 1);
  assert.ok(!existsSync(join(edited, 'Data')));
});

test('--host ends node and exits with 0 when the session locks', async () => {
  const host = mono(launcher, ['--host'], { BRATALIA_PORT: '4553' });
  await waitFor(health);
  execFileSync('xset', ['s', 'activate']);
  try {
    assert.equal(await host.exit, 0);
  } finally {
    execFileSync('xset', ['s', 'reset']);
  }
  assert.equal(await health(), null);
});
