// Stand-in for the sign-in service: an OpenID Connect provider (oauth2-mock-server) on 127.0.0.1, port OIDC_PORT (5010),
// that signs in without a password as the administrator seeded in seed.json. It keeps no sessions, so a silent
// sign-in (prompt=none) is answered login_required and the app signs in through its login page.
import { readFileSync } from "node:fs";
import { Events, OAuth2Server } from "oauth2-mock-server";

const [admin] = JSON.parse(readFileSync(new URL("./seed.json", import.meta.url))).collections.User;
const claims = { sub: admin._id, name: `${admin.Name} ${admin.Surname}` };
const port = Number(process.env.OIDC_PORT ?? 5010);

const server = new OAuth2Server();
await server.issuer.keys.generate("RS256");
server.service.on(Events.BeforeTokenSigning, token => Object.assign(token.payload, claims));
server.service.on(Events.BeforeUserinfo, response => (response.body = { ...claims }));
server.service.on(Events.BeforeAuthorizeRedirect, (redirect, req) => {
  if (new URL(req.url, "http://localhost").searchParams.get("prompt") === "none") {
    redirect.url.searchParams.delete("code");
    redirect.url.searchParams.set("error", "login_required");
  }
});
await server.start(port, "127.0.0.1");
server.issuer.url = `http://localhost:${port}`;
console.log(`Sign-in stand-in on ${server.issuer.url}`);
