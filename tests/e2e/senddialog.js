// The send dialog in headless Chromium: the host page opens it, a node and a user are chosen,
// a remark written, ok sends, and the record has moved on; then the approval form returns it. Needs the running start (./start.sh).
const { chromium } = require('playwright-core');
const assert = require('assert');

const root = 'http://127.0.0.1:8080/';

(async () => {
    const browser = await chromium.launch({
        executablePath: '/usr/bin/chromium',
        args: ['--no-sandbox', '--disable-gpu', '--disable-quic', '--no-first-run', '--disable-background-networking',
            '--disable-component-update', '--disable-sync'],
    });
    try {
        const page = await browser.newPage();
        page.on('dialog', d => { throw new Error('unexpected alert: ' + d.message()); });
        assert.strictEqual(await (await page.request.post(root + 'login.ashx', { form: { username: 'admin', password: '123456' } })).text(), 'ok');
        const id = String(Date.now());
        const xml = '<root><p10 mid="" flow="1.1" originalpk="" temppk="' + id + '"><id></id><e1001>浏览器</e1001><e1002>2</e1002><e1003></e1003><e1004></e1004></p10></root>';
        assert.strictEqual(await (await page.request.post(root + 'save.ashx', { form: { xmlstr: encodeURIComponent(xml) } })).text(), id);

        await page.goto(root + 'senddialog.html?proid=10&recid=' + id + '&to=');
        const dialog = page.frameLocator('#dialog');
        await dialog.locator('input[name=radionode][value="2"]').check();
        await dialog.locator('input[name=che_node2_users][value="1"]').check();
        await dialog.locator('#tex_remark').fill('请审批');
        assert.strictEqual(await page.locator('#title').textContent(), '请选择节点和执行人');
        await dialog.locator('input[type=button][value="发送"]').click();
        await page.locator('#result').filter({ hasText: '已发送' }).waitFor({ timeout: 10000 });

        // at the approval node, a return through the approval form: 拒绝, 确定
        await page.goto(root + 'senddialog.html?proid=11&recid=' + id + '&to=&action=return');
        await dialog.locator('td[onclick="setflowresult(1)"]').click();
        await dialog.locator('input[type=button][value="确定"]').click();
        await page.locator('#result').filter({ hasText: '已发送' }).waitFor({ timeout: 10000 });

        const log = await (await page.request.get(root + 'flowlog.ashx?rid=' + id)).text();
        assert.ok(log.includes('<td>起草</td><td>发送</td><td>管理员</td><td>管理员</td><td>请审批</td>'), log);
        assert.ok(log.includes('<td>部门审批</td><td>退回</td><td>管理员</td><td>管理员</td>'), log);
        console.log('send dialog in Chromium: ok');
    } finally {
        await browser.close();
    }
})().catch(e => { console.error(e); process.exit(1); });
