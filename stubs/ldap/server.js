// A stand-in for Active Directory: a small LDAP v3 server serving the directory in a JSON file.
'use strict'
const fs = require('fs')
const net = require('net')
const { BerReader, BerWriter } = require('@ldapjs/asn1')
const { parseBer, parseString } = require('@ldapjs/filter')

const [file, port] = process.argv.slice(2)
const directory = JSON.parse(fs.readFileSync(file, 'utf8'))
const anrNames = ['displayname', 'givenname', 'sn', 'mail', 'mailnickname', 'samaccountname']

// The same entry with lower-case names and values, so filters match regardless of case.
function lower (entry) {
  const result = {}
  for (const [name, value] of Object.entries(entry)) {
    result[name.toLowerCase()] = [].concat(value).map(v => String(v).toLowerCase())
  }
  return result
}

// The entries the search reaches from its base through its scope (0 base, 1 one level, 2 subtree).
function inScope (base, scope) {
  if (base === '' || base === 'rootdse') return [directory.rootDSE]
  return directory.entries.filter(e => {
    const dn = e.distinguishedName.toLowerCase()
    const rel = dn === base ? '' : dn.endsWith(',' + base) ? dn.slice(0, -base.length - 1) : null
    return scope === 0 ? rel === '' : scope === 1 ? rel && !/(^|[^\\]),/.test(rel) : rel !== null
  })
}

function send (socket, id, tag, body) {
  const w = new BerWriter()
  w.startSequence()
  w.writeInt(id)
  w.startSequence(tag)
  body(w)
  w.endSequence()
  w.endSequence()
  socket.write(w.buffer)
}

function done (socket, id, tag, code) {
  send(socket, id, tag, w => {
    w.writeEnumeration(code)
    w.writeString('')
    w.writeString('')
  })
}

function sendEntry (socket, id, entry, names) {
  send(socket, id, 0x64, w => {
    w.writeString(entry.distinguishedName || '')
    w.startSequence()
    for (const [name, value] of Object.entries(entry)) {
      if (names.length && !names.includes('*') && !names.includes(name.toLowerCase())) continue
      w.startSequence()
      w.writeString(name)
      w.startSequence(0x31)
      for (const v of [].concat(value)) w.writeString(String(v))
      w.endSequence()
      w.endSequence()
    }
    w.endSequence()
  })
}

function search (socket, id, r) {
  r.readSequence(0x63)
  const base = r.readString().toLowerCase()
  const scope = r.readEnumeration()
  r.readEnumeration()
  const sizeLimit = r.readInt()
  r.readInt()
  r.readBoolean()
  // (anr=x) becomes an OR of the same match over the name attributes.
  const text = parseBer(r).toString().toLowerCase()
    .replace(/\(anr=([^)]*)\)/g, (m, v) => '(|' + anrNames.map(n => `(${n}=${v})`).join('') + ')')
  const filter = parseString(text)
  r.readSequence()
  const end = r.offset + r.length
  const names = []
  while (r.offset < end) names.push(r.readString().toLowerCase())
  const found = inScope(base, scope).filter(e => filter.matches(lower(e), false))
  const sent = sizeLimit > 0 ? found.slice(0, sizeLimit) : found
  for (const entry of sent) sendEntry(socket, id, entry, names)
  done(socket, id, 0x65, sent.length < found.length ? 4 : 0)
}

function handle (socket, message) {
  const r = new BerReader(message)
  r.readSequence()
  const id = r.readInt()
  const op = r.peek()
  if (op === 0x60) done(socket, id, 0x61, 0)
  else if (op === 0x63) search(socket, id, r)
  else if (op === 0x42) socket.end()
}

net.createServer(socket => {
  let buffer = Buffer.alloc(0)
  socket.on('error', () => {})
  socket.on('data', data => {
    buffer = Buffer.concat([buffer, data])
    for (;;) {
      const r = new BerReader(buffer)
      if (r.readSequence() === null || r.length > r.remain) break
      const size = r.offset + r.length
      handle(socket, buffer.subarray(0, size))
      buffer = buffer.subarray(size)
    }
  })
}).listen(port)
