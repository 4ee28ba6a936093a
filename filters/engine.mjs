// Horizonte's filter engine: talks to src/FilterProcess.cs in JSON lines (stdin/stdout).
// Arguments: <filters folder> <cache folder> [--test]. Built by esbuild into engine.bundle.mjs.
import { FiltersEngine, Request } from '@ghostery/adblocker';
import { getDomain } from 'tldts-experimental';
import { promises as fs } from 'node:fs';
import path from 'node:path';
import readline from 'node:readline';

const args = process.argv.slice(2);
const test = args.includes('--test');
const [folder, cache] = args.filter((value) => value !== '--test');
// Rules of the self-test fixture (ProtectionFixture in src/Browser.SelfTest.cs): its page on
// localhost loads /anuncio-teste.js and holds a .publicidade-teste-horizonte element.
const TEST_RULES = ['/anuncio-teste.js$script', 'localhost##.publicidade-teste-horizonte'];
const DAY = 24 * 60 * 60 * 1000;
const TIMEOUT = 12000;

let engine = null;
let updatedAt = null;
let running = null;

function build(texts) {
  const rules = texts.join('\n') + (test ? '\n' + TEST_RULES.join('\n') : '');
  return FiltersEngine.parse(rules, { loadCosmeticFilters: true, loadNetworkFilters: true });
}

async function readLists() {
  return JSON.parse(await fs.readFile(path.join(folder, 'listas.json'), 'utf8'));
}

const seed = () => fs.readFile(path.join(folder, 'regras-base.txt'), 'utf8');

async function load() {
  try { await fs.mkdir(cache, { recursive: true }); } catch { }
  const base = await seed();
  try {
    const state = JSON.parse(await fs.readFile(path.join(cache, 'estado.json'), 'utf8'));
    const date = new Date(state.updatedAt);
    if (typeof state.updatedAt !== 'string' || Number.isNaN(date.getTime())) throw new Error('estado.json');
    const lists = await readLists();
    const texts = await Promise.all(lists.map((list) => fs.readFile(path.join(cache, list.nome), 'utf8')));
    engine = build([base, ...texts]);
    updatedAt = date.toISOString();
  } catch {
    engine = build([base]);
    updatedAt = null;
  }
}

const ready = load();

function reason(error) {
  if (error && (error.name === 'TimeoutError' || error.name === 'AbortError')) return 'tempo esgotado';
  return (error && error.cause && error.cause.message) || (error && error.message) || String(error);
}

async function download(list) {
  try {
    const response = await fetch(list.url, { signal: AbortSignal.timeout(TIMEOUT) });
    if (response.status !== 200) throw new Error('HTTP ' + response.status);
    const text = await response.text();
    if (!text.split('\n', 50).some((line) => line.startsWith('! Title:'))) throw new Error('não é uma lista de filtros');
    return text;
  } catch (error) {
    throw new Error('Não foi possível transferir ' + list.nome + ': ' + reason(error));
  }
}

async function update() {
  const lists = await readLists();
  const texts = await Promise.all(lists.map(download));
  const next = build([await seed(), ...texts]);
  const date = new Date().toISOString();
  // Every list is written in full before any replaces the old one.
  await Promise.all(lists.map((list, i) => fs.writeFile(path.join(cache, list.nome + '.tmp'), texts[i], 'utf8')));
  for (const list of lists) await fs.rename(path.join(cache, list.nome + '.tmp'), path.join(cache, list.nome));
  await fs.writeFile(path.join(cache, 'estado.json.tmp'), JSON.stringify({ updatedAt: date }), 'utf8');
  await fs.rename(path.join(cache, 'estado.json.tmp'), path.join(cache, 'estado.json'));
  engine = next;
  updatedAt = date;
  return date;
}

async function refresh(force) {
  if (!force && updatedAt !== null && Date.now() - Date.parse(updatedAt) < DAY) return updatedAt;
  // A refresh arriving while one runs joins it.
  if (running === null) running = update().finally(() => { running = null; });
  return running;
}

function page(url) {
  const hostname = new URL(url).hostname;
  return { url, hostname, domain: getDomain(hostname) || hostname };
}

async function handle(message) {
  await ready;
  switch (message.operation) {
    case 'status':
      return { updatedAt };
    case 'refresh':
      return { updatedAt: await refresh(message.force === true) };
    case 'match': {
      const request = Request.fromRawDetails({ type: message.type, url: message.url, sourceUrl: message.source });
      return { blocked: engine.match(request).match === true };
    }
    case 'cosmetic':
      return {
        css: engine.getCosmeticsFilters({
          ...page(message.url), getRulesFromDOM: false, getInjectionRules: false, getExtendedRules: false,
        }).styles || '',
      };
    case 'css':
      return {
        css: engine.getCosmeticsFilters({
          ...page(message.url), classes: message.classes, ids: message.ids, hrefs: message.hrefs,
          getBaseRules: false, getRulesFromHostname: false, getInjectionRules: false, getExtendedRules: false,
        }).styles || '',
      };
    default:
      throw new Error('Operação desconhecida: ' + message.operation);
  }
}

function reply(id, body) {
  let line = JSON.stringify({ id, ...body });
  if (line.length > 4000000) line = JSON.stringify({ id, error: 'Resposta demasiado grande.' });
  process.stdout.write(line + '\n');
}

process.stdout.on('error', () => process.exit(0));
const input = readline.createInterface({ input: process.stdin, crlfDelay: Infinity });
input.on('line', (line) => {
  let message;
  try { message = JSON.parse(line); } catch { return; }
  if (message === null || typeof message !== 'object') return;
  handle(message).then(
    (body) => reply(message.id, body),
    (error) => reply(message.id, { error: (error && error.message) || String(error) }),
  );
});
