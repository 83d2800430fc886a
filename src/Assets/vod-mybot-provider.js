// MYBOT provider script: injected into every provider document (after the line that sets
// window.__gcSmartVodAdCloseEnabled). It reports media progress to BrilaVan and, when Smart VOD
// ad close is enabled, closes advertising pop-ups and overlays that cover the player.
//   "GC_VOD_AUDIO_OR_VIDEO_PROGRESS"          media time advanced while playing
//   "GC_VOD_MEDIA_STATUS:{positionMs,durationMs,paused,advancing}"   the main player's state, each second
(function () {
  if (window.__gcVodMyBotInstalled) return;
  window.__gcVodMyBotInstalled = true;
  var bridge = window.chrome && window.chrome.webview;
  if (!bridge) return;
  var post = function (message) { try { bridge.postMessage(message); } catch (e) { } };

  var lastProgressPost = 0;
  var lastTimes = new WeakMap();
  document.addEventListener('timeupdate', function (event) {
    var media = event.target;
    if (!(media instanceof HTMLMediaElement) || media.paused) return;
    var previous = lastTimes.get(media);
    lastTimes.set(media, media.currentTime);
    var now = Date.now();
    if (previous === undefined || media.currentTime <= previous || now - lastProgressPost < 2000) return;
    lastProgressPost = now;
    post('GC_VOD_AUDIO_OR_VIDEO_PROGRESS');
  }, true);

  // The main player: the largest video with a known duration, or else any audio/video element.
  var mainMedia = function () {
    var best = null, bestArea = -1;
    document.querySelectorAll('video, audio').forEach(function (media) {
      var rect = media.getBoundingClientRect();
      var area = media.tagName === 'VIDEO' ? rect.width * rect.height : 0;
      if (isFinite(media.duration) && media.duration > 0 && area > bestArea) { best = media; bestArea = area; }
    });
    return best;
  };

  var reportedTime = -1;
  setInterval(function () {
    var media = mainMedia();
    if (!media) return;
    var position = Math.max(0, Math.round(media.currentTime * 1000));
    var advancing = !media.paused && reportedTime >= 0 && position > reportedTime;
    reportedTime = position;
    post('GC_VOD_MEDIA_STATUS:' + JSON.stringify({
      positionMs: position,
      durationMs: Math.round(media.duration * 1000),
      paused: media.paused,
      advancing: advancing
    }));
  }, 1000);

  // Watch party guest: BrilaVan posts the host's state into the page as
  // {kind:'GC_VOD_PARTY_SYNC', positionMs (null: keep the position), paused}.
  window.addEventListener('message', function (event) {
    var sync = event.data;
    if (!sync || sync.kind !== 'GC_VOD_PARTY_SYNC') return;
    var media = mainMedia();
    if (!media) return;
    if (typeof sync.positionMs === 'number') media.currentTime = sync.positionMs / 1000;
    if (sync.paused) media.pause();
    else media.play();
  });

  // Smart VOD ad close.
  var enabled = function () { return window.__gcSmartVodAdCloseEnabled === true; };
  var nativeOpen = window.open;
  window.open = function () { return enabled() ? null : nativeOpen.apply(window, arguments); };
  var closeWords = /^(skip( ad)?|skip ads|close( ad)?|×|✕|x)$/i;
  var visible = function (element) {
    var rect = element.getBoundingClientRect();
    return rect.width > 0 && rect.height > 0 && getComputedStyle(element).visibility !== 'hidden';
  };
  setInterval(function () {
    if (!enabled() || !document.body) return;
    document.querySelectorAll('button, a, div[role="button"], span[role="button"], [class*="skip"], [class*="close"]').forEach(function (control) {
      var label = (control.innerText || control.getAttribute('aria-label') || '').trim();
      if (closeWords.test(label) && visible(control)) control.click();
    });
    // Full-window layers above the page that hold no player are click-catching adverts.
    document.querySelectorAll('body > div, body > a').forEach(function (layer) {
      var style = getComputedStyle(layer);
      if (style.position !== 'fixed' || (parseInt(style.zIndex, 10) || 0) < 1000) return;
      var rect = layer.getBoundingClientRect();
      if (rect.width < window.innerWidth * 0.8 || rect.height < window.innerHeight * 0.8) return;
      if (layer.querySelector('video, iframe')) return;
      layer.remove();
    });
  }, 1500);
})();
