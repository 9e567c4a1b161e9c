// 替身：纵途 ERP 服务器（runtime\node.exe app\launcher.mjs）和厂家的起始站点（/start/、/license-api）。
// 真的 ERP 不在这个项目里；这一份只答桌面程序会问的地址，全部按本文件夹的 config.json 算：
//   {"frontendPort": 3180, "users": {"账号": "密码"}, "companies": {"公司名称": "服务器地址"}}
// 更新源 /update/… 是 config.json 旁边 update/ 文件夹里的文件。不用任何 npm 包。
import http from 'node:http';
import fs from 'node:fs';
import path from 'node:path';
import crypto from 'node:crypto';

const cfg = JSON.parse(fs.readFileSync('config.json', 'utf8'));
const users = cfg.users || {}, companies = cfg.companies || {};
const sessions = new Map();                     // 会话 id -> 账号
const esc = s => String(s).replace(/[&<>"']/g, c => '&#' + c.charCodeAt(0) + ';');
const page = (title, body) => '<!doctype html><html><head><meta charset="utf-8"><title>' + esc(title) + '</title></head><body>'
  + '<h1>' + esc(title) + '</h1>' + body + '</body></html>';

function send(res, code, body, headers = {}) {
  const json = typeof body !== 'string';
  res.writeHead(code, { 'content-type': json ? 'application/json; charset=utf-8' : 'text/html; charset=utf-8', ...headers });
  res.end(json ? JSON.stringify(body) : body);
}
function signedIn(req) {
  const m = /(?:^|;\s*)sid=([^;]+)/.exec(req.headers.cookie || '');
  return m ? sessions.get(m[1]) : undefined;
}

const routes = {
  'GET /login': (req, res) => send(res, 200, page('登录纵途 ERP',
    '<form id="f"><label>账号 <input name="username"></label><label>密码 <input name="password" type="password"></label><button>登录</button></form>'
    + '<script>f.onsubmit=e=>{e.preventDefault();fetch("/api/auth/login",{method:"POST",headers:{"content-type":"application/json"},'
    + 'body:JSON.stringify({username:f.username.value,password:f.password.value,remember:true})}).then(r=>r.ok&&location.replace("/"))}</script>')),
  'GET /': (req, res) => {
    const user = signedIn(req);
    if (!user) return send(res, 302, '', { location: '/login' });
    send(res, 200, page('纵途 ERP', '<p>欢迎，' + esc(user) + '</p>'));
  },
  'GET /setup': (req, res, url) => send(res, 200, page('首次连接', '<p>连接钥匙：' + esc(url.searchParams.get('key') || '') + '</p>')),
  'POST /api/auth/login': async (req, res) => {
    let body = '';
    for await (const chunk of req) body += chunk;
    let q = {};
    try { q = JSON.parse(body); } catch {}
    if (!q.username || !q.password) return send(res, 401, { error: '账号和密码都要填' });
    if (users[q.username] !== q.password) return send(res, 401, { error: '账号或密码不对' });
    const sid = crypto.randomBytes(16).toString('hex');
    sessions.set(sid, q.username);
    send(res, 200, { user: q.username }, { 'set-cookie': 'sid=' + sid + '; HttpOnly; Path=/' + (q.remember ? '; Max-Age=2592000' : '') });
  },
  // 公司名称输入页；login=1 时是登录卡片（公司名、账号、错误信息在 # 后面，不发到服务器）
  'GET /start/': (req, res, url) => url.searchParams.get('login') === '1'
    ? send(res, 200, page('登录纵途 ERP', '<label>公司名称 <input id="co"></label><label>账号 <input id="us"></label><label>密码 <input id="pw" type="password"></label><button>登录</button>'))
    : send(res, 200, page('填公司名称', '<label>公司名称 <input id="co"></label><button>下一步</button>')),
  'GET /license-api/resolve': (req, res, url) => {
    const name = (url.searchParams.get('name') || '').toLowerCase();
    if (Object.hasOwn(companies, name)) send(res, 200, { url: companies[name] });
    else send(res, 404, { error: '没有这个公司' });
  },
};

http.createServer((req, res) => {
  const url = new URL(req.url, 'http://' + (req.headers.host || 'localhost'));
  const route = routes[req.method + ' ' + url.pathname];
  if (route) return route(req, res, url);
  const file = path.join('update', url.pathname.slice('/update/'.length));   // URL 已经去掉了 ..
  if (req.method === 'GET' && url.pathname.startsWith('/update/') && fs.existsSync(file) && fs.statSync(file).isFile())
    return res.writeHead(200, { 'content-type': 'application/octet-stream' }).end(fs.readFileSync(file));
  send(res, 404, page('没有这个网页', ''));
}).listen(cfg.frontendPort, '127.0.0.1');
