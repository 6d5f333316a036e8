// Stand-in for the UserManagement API: module collections of JSON documents kept in memory, filled from seed.json,
// searched and aggregated with the MongoDB query language through mingo. Listens on 127.0.0.1, port API_PORT (5005).
import { createServer } from "node:http";
import { readFileSync } from "node:fs";
import { randomBytes } from "node:crypto";
import { Aggregator, Context, Query } from "mingo";
import { evalExpr } from "mingo/core";
import parser from "ejson-shell-parser";

const parse = parser.default ?? parser;
const { collections, views } = JSON.parse(readFileSync(new URL("./seed.json", import.meta.url)));
const context = Context.init().addExpressionOps({ $toObjectId: (obj, expr, options) => String(evalExpr(obj, expr, options)) });
const options = { context, collectionResolver: name => source(name) };

/** The documents of a collection, or of a view computed over its collection. */
function source(name) {
  const view = views[name];
  return view ? new Aggregator(view.pipeline, options).run(source(view.viewOn)) : (collections[name] ??= []);
}

/** Query text as the shell reads it, with ObjectId("x") standing for the stored _id "x". */
function readQuery(text) {
  const ids = value => {
    if (value?._bsontype === "ObjectId") return value.toHexString();
    if (Array.isArray(value)) return value.map(ids);
    if (value && value.constructor === Object) return Object.fromEntries(Object.entries(value).map(([key, item]) => [key, ids(item)]));
    return value;
  };
  return ids(parse(text, { mode: "loose" }));
}

function page(docs, url) {
  const pageNo = Math.max(1, Number(url.searchParams.get("pageNo")) || 1);
  const pageSize = Math.max(1, Number(url.searchParams.get("pageSize")) || docs.length);
  return [200, { Result: docs.slice((pageNo - 1) * pageSize, pageNo * pageSize), TotalCount: docs.length }];
}

function store(name, doc) {
  const docs = source(name);
  const index = docs.findIndex(stored => stored._id === doc._id);
  if (index >= 0) docs[index] = doc;
  else docs.push((doc = { ...doc, _id: randomBytes(12).toString("hex") }));
  return doc._id;
}

function route(method, url, body) {
  const [, api, modules, name, rest] = url.pathname.split("/").map(decodeURIComponent);
  if (api !== "api" || modules !== "modules" || !name) return [404, { Message: "Not Found" }];
  if (method === "GET" || method === "PUT") {
    const found = rest && source(name).find(doc => doc._id === rest);
    if (!found) return [404, { Message: rest ? "No Data Found" : "Not Found" }];
    return method === "GET" ? [200, { Result: found }] : [200, { Result: store(name, { ...JSON.parse(body), _id: rest }), Message: "Updated" }];
  }
  if (method !== "POST") return [404, { Message: "Not Found" }];
  if (!rest) return [200, { Result: store(name, { ...JSON.parse(body), _id: null }), Message: "Created" }];
  if (rest === "bulk") return [200, { Result: JSON.parse(body).map(doc => store(name, doc)), Message: "Saved" }];
  if (rest === "search" || rest === "search-aigent") return page(new Query(readQuery(body), options).find(source(name)).all(), url);
  if (rest === "aggregate") return page(new Aggregator(JSON.parse(body).map(readQuery), options).run(source(name)), url);
  return [404, { Message: "Not Found" }];
}

const server = createServer((req, res) => {
  let body = "";
  req.on("data", chunk => (body += chunk));
  req.on("end", () => {
    res.setHeader("Access-Control-Allow-Origin", req.headers.origin ?? "*");
    res.setHeader("Access-Control-Allow-Methods", "GET, POST, PUT, OPTIONS");
    res.setHeader("Access-Control-Allow-Headers", "content-type, authorization");
    if (req.method === "OPTIONS") return res.writeHead(204).end();
    let status, answer;
    try {
      [status, answer] = route(req.method, new URL(req.url, "http://localhost"), body);
    } catch (error) {
      [status, answer] = [400, { Message: error.message }];
    }
    res.writeHead(status, { "Content-Type": "application/json" }).end(JSON.stringify(answer));
  });
});

server.listen(Number(process.env.API_PORT ?? 5005), "127.0.0.1", () => console.log(`UserManagement API stand-in on http://127.0.0.1:${server.address().port}/`));
