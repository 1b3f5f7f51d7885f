// Injected by BrowserTab while "Block YouTube ads" is on: hides YouTube's ad slots and, while an
// ad plays with a visible skip button, asks the browser to click it.
(() => {
  if (!/(^|\.)youtube\.com$/.test(location.hostname)) return;
  const style = document.createElement('style');
  style.textContent = 'ytd-ad-slot-renderer, ytd-in-feed-ad-layout-renderer, ytd-banner-promo-renderer,' +
    ' ytd-promoted-sparkles-web-renderer, #player-ads, #masthead-ad, .ytp-ad-overlay-container' +
    ' { display: none !important; }';
  document.addEventListener('DOMContentLoaded', () => document.head.appendChild(style));
  setInterval(() => {
    const player = document.querySelector('#movie_player');
    if (!player || !player.classList.contains('ad-showing')) return;
    const skip = document.querySelector('.ytp-skip-ad-button, .ytp-ad-skip-button,' +
      ' .ytp-ad-skip-button-modern, .ytp-ad-skip-button-slot button');
    if (skip && skip.getClientRects().length) window.chrome.webview.postMessage({ wt: 'yt-skip' });
  }, 500);
})();
