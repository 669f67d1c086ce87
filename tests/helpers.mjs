// Runs the built programs under Mono as a user does, in a temporary home, and drives their windows.
import { execFileSync, spawn } from 'node:child_process';
import { mkdtempSync } from 'node:fs';
import { tmpdir } from 'node:os';
import { join } from 'node:path';
import { setTimeout as sleep } from 'node:timers/promises';

export const built = path => new URL(`../build/${path}`, import.meta.url).pathname;
export const home = mkdtempSync(join(tmpdir(), 'bratalia-'));
process.env.HOME = home;
process.env.XDG_DATA_HOME = join(home, 'share');

export function mono(program, args, env = {}) {
  const child = spawn('mono', [program, ...args], { env: { ...process.env, ...env }, stdio: ['ignore', 'pipe', 'inherit'], timeout: 120000 });
  const run = { output: '', exit: new Promise(resolve => child.on('exit', resolve)) };
  child.stdout.on('data', data => run.output += data);
  return run;
}

export async function health() {
  try { return await (await fetch('http://127.0.0.1:4553/api/health')).text(); } catch { return null; }
}

export async function waitFor(check, ms = 60000) {
  for (const end = Date.now() + ms; Date.now() < end; await sleep(250)) if (await check()) return;
  throw new Error(`timed out waiting for ${check}`);
}

const xdotool = (...args) => {
  try { return execFileSync('xdotool', args, { encoding: 'utf8', timeout: 60000 }); } catch { return ''; }
};

// Under Xvfb there is no window manager: a window has no frame, so clicks are relative to it.
export async function windowNamed(pattern) {
  const window = xdotool('search', '--sync', '--onlyvisible', '--name', pattern).split('\n')[0];
  await sleep(500);
  return window;
}

function geometry(window) {
  return Object.fromEntries(xdotool('getwindowgeometry', '--shell', window).trim().split('\n')
    .map(line => line.split('=')).map(([name, value]) => [name, Number(value)]));
}

export function click(window, x, y) {
  const { X, Y } = geometry(window);
  xdotool('mousemove', `${X + Math.round(x)}`, `${Y + Math.round(y)}`, 'click', '1');
}

// Answers Yes in a message box: Mono centres Yes and No at its foot.
export async function confirm() {
  const box = await windowNamed('^BrataLia$');
  const { WIDTH, HEIGHT } = geometry(box);
  click(box, WIDTH / 2 - 43, HEIGHT - 22);
  await waitFor(() => !xdotool('search', '--onlyvisible', '--name', '^BrataLia$').includes(box));
}
