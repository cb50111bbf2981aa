/*
 * Part of the CouchDB stand-in (see server.js): waits until the server answers, then makes sure
 * the database and the admin that the Peldetix server's settings name exist. The database comes
 * first: once an admin exists, pouchdb-server refuses (and crashes on) an anonymous create.
 *
 * Usage: node init-db.js <database url> <user> <password>
 */
'use strict';

const [databaseUrl, user, password] = process.argv.slice(2);
const url = new URL(databaseUrl);
const serverUrl = url.origin;
const authorization = 'Basic ' + Buffer.from(`${user}:${password}`).toString('base64');

const sleep = ms => new Promise(resolve => setTimeout(resolve, ms));

async function waitForServer(seconds) {
  for (let i = 0; i < seconds * 4; i++) {
    try {
      const response = await fetch(serverUrl + '/');
      if (response.ok) return;
    } catch (e) {
      // not listening yet
    }
    await sleep(250);
  }
  throw new Error(`No answer from ${serverUrl} after ${seconds} s.`);
}

async function main() {
  await waitForServer(60);

  // With the admin in place the credentials are accepted; before that (admin party) every
  // Basic header is refused.
  let response = await fetch(databaseUrl, { method: 'PUT', headers: { authorization } });
  if (response.status === 401) {
    response = await fetch(databaseUrl, { method: 'PUT' });
    if (response.status !== 201 && response.status !== 412) {
      throw new Error(`Unable to create ${databaseUrl}: ${response.status} ${await response.text()}`);
    }
    response = await fetch(`${serverUrl}/_config/admins/${encodeURIComponent(user)}`, {
      method: 'PUT',
      body: JSON.stringify(password)
    });
    if (!response.ok) {
      throw new Error(`Unable to create admin '${user}': ${response.status} ${await response.text()}`);
    }
  } else if (response.status !== 201 && response.status !== 412) {
    throw new Error(`Unable to create ${databaseUrl}: ${response.status} ${await response.text()}`);
  }

  response = await fetch(databaseUrl, { headers: { authorization } });
  if (!response.ok) {
    throw new Error(`Database ${databaseUrl} is not usable with the configured admin: ${response.status}`);
  }
  console.log(`CouchDB stand-in ready: ${databaseUrl}`);
}

main().catch(err => {
  console.error(err.message);
  process.exit(1);
});
