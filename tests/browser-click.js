// Run by `Program.exe --interaction-test`: node browser-click.js URL BLOCK CONTENT.
// Opens the preview in Chromium, chooses BLOCK with real mouse clicks (choose, Clear, choose
// again) and prints {"actualMouseClick":true,"highlight":true} when each click was a trusted
// event, the instruction was visible and the highlighted block lies inside CONTENT.
const { chromium } = require('playwright-core');

(async () => {
  const [url, block, content] = process.argv.slice(2);
  const browser = await chromium.launch({ executablePath: '/usr/bin/chromium', headless: true, args: ['--no-sandbox', '--disable-gpu', '--disable-background-networking', '--disable-component-update', '--disable-sync', '--no-first-run'] });
  try {
    const page = await browser.newPage();
    await page.goto(url);
    await page.evaluate(() => { window.trustedClicks = []; window.addEventListener('click', e => window.trustedClicks.push(e.isTrusted), true); });
    const instruction = await page.locator('#simpsp-preview span').isVisible();
    const click = async selector => {
      const target = page.locator(selector);
      await target.scrollIntoViewIfNeeded();
      const box = await target.boundingBox();
      await page.mouse.click(box.x + box.width / 2, box.y + box.height / 2);
    };
    const selected = block + '.simpsp-selected';
    await click(block); await page.waitForSelector(selected, { timeout: 10000 });
    await click('#simpsp-preview .simpsp-clear'); await page.waitForSelector(selected, { state: 'detached', timeout: 10000 });
    await click(block); await page.waitForSelector(selected, { timeout: 10000 });
    const inside = await page.$eval(selected, (el, container) => {
      const outer = document.querySelector(container);
      const a = el.getBoundingClientRect(), b = outer.getBoundingClientRect();
      return outer.contains(el) && a.left >= b.left && a.right <= b.right && a.top >= b.top && a.bottom <= b.bottom;
    }, content);
    const trusted = await page.evaluate(() => window.trustedClicks.length === 3 && window.trustedClicks.every(Boolean));
    console.log(JSON.stringify({ actualMouseClick: trusted, highlight: instruction && inside }));
  } finally {
    await browser.close();
  }
})().catch(error => { console.error(error.message); process.exit(1); });
