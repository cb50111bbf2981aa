/*
 * CouchDB stand-in for the Peldetix repository service (022 RepositoryService), for development
 * and tests on machines without CouchDB. It is pouchdb-server's engine (express-pouchdb over
 * PouchDB with LevelDB files) plus what RepositoryService needs and express-pouchdb lacks:
 *  - GET/HEAD of a document carry its revision as ETag, as CouchDB does;
 *  - GET/PUT /{db}/_revs_limit (the limit is kept and answered, not enforced);
 *  - _bulk_get answers a deleted document with its tombstone ({_id, _rev, _deleted: true}).
 * These run after express-pouchdb's own authentication and database lookup.
 *
 * Usage: node server.js <host> <port> <data directory>
 */
'use strict';

const express = require('express');
const fs = require('fs');
const path = require('path');

const [host = '127.0.0.1', port = '5984', dataDir = './data'] = process.argv.slice(2);
const dataPath = path.resolve(dataDir);
fs.mkdirSync(dataPath, { recursive: true });

const PouchDB = require('pouchdb-core')
  .plugin(require('pouchdb-adapter-http'))
  .plugin(require('pouchdb-replication'))
  .plugin(require('pouchdb-mapreduce'))
  .plugin(require('pouchdb-adapter-leveldb'));

const pouchDBApp = require('express-pouchdb')({
  configPath: path.join(dataPath, 'config.json'),
  logPath: path.join(dataPath, 'log.txt')
});
pouchDBApp.setPouchDB(PouchDB.defaults({ prefix: dataPath + path.sep }));

const revsLimits = new Map();
const DefaultRevsLimit = 1000;

function readText(req) {
  return new Promise((resolve, reject) => {
    let text = '';
    req.setEncoding('utf8');
    req.on('data', chunk => { text += chunk; });
    req.on('end', () => resolve(text));
    req.on('error', reject);
  });
}

function sendJson(res, status, body) {
  res.status(status).type('application/json').send(JSON.stringify(body) + '\n');
}

function getRevsLimit(req, res) {
  res.status(200).type('text/plain').send(String(revsLimits.get(req.params.db) ?? DefaultRevsLimit) + '\n');
}

async function putRevsLimit(req, res) {
  const limit = Number.parseInt((await readText(req)).trim(), 10);
  if (!Number.isInteger(limit) || limit <= 0) {
    return sendJson(res, 400, { error: 'bad_request', reason: 'Revision limit must be a positive integer.' });
  }
  revsLimits.set(req.params.db, limit);
  sendJson(res, 200, { ok: true });
}

function addRevisionETag(req, res, next) {
  if (req.params.id.startsWith('_')) {
    return next();
  }
  const send = res.send.bind(res);
  res.send = body => {
    if (res.statusCode === 200 && !res.get('ETag')) {
      try {
        const doc = JSON.parse(Buffer.isBuffer(body) ? body.toString('utf8') : body);
        if (doc && typeof doc._rev === 'string') {
          res.set('ETag', `"${doc._rev}"`);
        }
      } catch (e) {
        // Not a document body: no ETag.
      }
    }
    return send(body);
  };
  next();
}

async function getOne(db, id, rev) {
  try {
    return { ok: await db.get(id, rev ? { rev } : {}) };
  } catch (err) {
    if (!rev && err.status === 404) {
      const row = (await db.allDocs({ keys: [id] })).rows[0];
      if (row && row.value && row.value.deleted) {
        return { ok: { _id: id, _rev: row.value.rev, _deleted: true } };
      }
    }
    return { error: { id, rev: rev || 'undefined', error: err.name || 'not_found', reason: err.message || 'missing' } };
  }
}

async function bulkGet(req, res) {
  let body;
  try {
    body = JSON.parse(await readText(req));
  } catch (e) {
    return sendJson(res, 400, { error: 'bad_request', reason: 'invalid UTF-8 JSON' });
  }
  if (!body || !Array.isArray(body.docs)) {
    return sendJson(res, 400, { error: 'bad_request', reason: "Missing JSON list of 'docs'" });
  }
  const results = await Promise.all(body.docs.map(async entry => ({
    id: entry.id,
    docs: [await getOne(req.db, entry.id, entry.rev)]
  })));
  sendJson(res, 200, { results });
}

function catchErrors(handler) {
  return (req, res, next) => Promise.resolve(handler(req, res, next)).catch(next);
}

// The added routes go right behind express-pouchdb's database lookup (which sets req.db and comes
// after authentication), ahead of its own routes for the same paths.
function addRoute(method, route, handler) {
  pouchDBApp[method](route, catchErrors(handler));
  const stack = pouchDBApp._router.stack;
  const layer = stack.pop();
  const index = stack.findIndex(x => x.route && x.route.path === '/:db' && x.route.methods.get);
  stack.splice(index, 0, layer);
}

addRoute('get', '/:db/_revs_limit', getRevsLimit);
addRoute('put', '/:db/_revs_limit', putRevsLimit);
addRoute('post', '/:db/_bulk_get', bulkGet);
addRoute('get', '/:db/:id', addRevisionETag);

const app = express();
app.use(pouchDBApp);
app.listen(Number(port), host, () => {
  console.log(`CouchDB stand-in listening on http://${host}:${port}, data in ${dataPath}`);
});
