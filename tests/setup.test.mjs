import assert from 'node:assert/strict';
import { existsSync, mkdirSync, readFileSync, readdirSync, rmSync, writeFileSync } from 'node:fs';
import { join } from 'node:path';
import { beforeEach, test } from 'node:test';
import { built, click, confirm, health, home, mono, waitFor, windowNamed } from './helpers.mjs';

// Setup starts msiexec.exe from PATH: here, the Windows Installer stand-in.
process.env.PATH = `${new URL('../stubs', import.meta.url).pathname}:${process.env.PATH}`;
const setup = built('setup/Setup.exe');
const studio = join(process.env.XDG_DATA_HOME, 'BrataLia Limited Test');
const cache = join(studio, 'InstallerCache');
beforeEach(() => rmSync(home, { recursive: true, force: true }));

test('--quiet installs once the archive policy is accepted, and keeps the shortcuts that exist', async () => {
  assert.equal(await mono(setup, ['--quiet']).exit, 66);
  assert.ok(!existsSync(studio));
  assert.equal(await mono(setup, ['--quiet', '--accept-archive-reset']).exit, 0);
  for (const file of ['BrataLia-Trial.exe', 'server.mjs', 'runtime/node.exe']) assert.ok(existsSync(join(studio, file)), file);
  assert.equal(readFileSync(join(studio, 'archive-policy.accepted'), 'utf8'), 'six-attempt-archive-reset-v1');
  const [msi, ...others] = readdirSync(cache).filter(name => name.endsWith('.msi'));
  assert.match(msi, /^BrataLia-1\.1\.14-[0-9A-F]{16}\.msi$/);
  assert.deepEqual(others, []);

  const shortcut = join(home, 'Desktop', 'BrataLia Trial.lnk');
  rmSync(shortcut);
  rmSync(join(studio, 'server.mjs'));
  assert.equal(await mono(setup, ['--quiet']).exit, 0);
  assert.ok(existsSync(join(studio, 'server.mjs')));
  assert.ok(!existsSync(shortcut));

  writeFileSync(join(cache, msi), 'another package');
  assert.equal(await mono(setup, ['--quiet']).exit, 1);
});

test('the window installs on Install and Yes, then opens the studio', async () => {
  const run = mono(setup, []);
  click(await windowNamed('^BrataLia.*Trial edition$'), 432, 464);
  await confirm();
  assert.equal(await run.exit, 0);
  await waitFor(health);
  assert.equal(await mono(join(studio, 'BrataLia-Trial.exe'), ['--stop']).exit, 0);
});

test('forgot password reinstalls and switches to a new empty profile', async () => {
  assert.equal(await mono(setup, ['--quiet', '--accept-archive-reset']).exit, 0);
  const vault = join(studio, 'Data', 'vault-v1.json');
  mkdirSync(join(studio, 'Data'));
  writeFileSync(vault, 'the old archive');
  const run = mono(setup, []);
  const window = await windowNamed('^BrataLia.*Trial edition$');
  click(window, 40, 421);
  click(window, 40, 450);
  click(window, 432, 498);
  await confirm();
  await confirm();
  assert.equal(await run.exit, 0);
  const id = readFileSync(join(studio, 'active-profile.txt'), 'utf8');
  assert.match(id, /^[0-9a-f]{32}$/);
  assert.ok(existsSync(join(studio, 'Profiles', id, 'Data')));
  assert.equal(readFileSync(vault, 'utf8'), 'the old archive');
});
