#!/usr/bin/env python3
"""Stand-in for the desktop web browser that Wine hands URLs to (Wine's WineBrowser setting).

Real sign-in pages, checkout pages and the Apple and Google sign-in services cannot be had here, so
this "browser" does what a user's browser would do for NorneVik, without a screen:
- it logs every URL it is given (to $NORNEVIK_BROWSER_LOG, else stderr);
- an appleid.apple.com URL is sent to the service stand-in's Apple page ($NORNEVIK_SERVICE_URL),
  keeping its query;
- any other http(s) URL is fetched, following redirects (this completes the Google loopback);
- a page that asks for an email in a GET form (the stand-in sign-in pages) is answered with
  $NORNEVIK_BROWSER_EMAIL, as the person at the browser would type it;
- a redirect to, or a URL in, the app's own scheme (nornevik://) goes back to the program as
  Windows' protocol handler does it: the open command UrlProtocol registered for the scheme under
  HKCU\\Software\\Classes, run with the URL for %1 (Wine's own `start` reads only the machine's
  classes, not the user's).
"""
import os, re, shlex, subprocess, sys, time, urllib.error, urllib.parse, urllib.request

LOG = os.environ.get("NORNEVIK_BROWSER_LOG")
SERVICE = os.environ.get("NORNEVIK_SERVICE_URL", "http://127.0.0.1:5080/")
EMAIL = os.environ.get("NORNEVIK_BROWSER_EMAIL", "someone@nornevik.test")


def log(message):
    line = f"{time.strftime('%H:%M:%S')} browser: {message}\n"
    if LOG:
        with open(LOG, "a") as f:
            f.write(line)
    else:
        sys.stderr.write(line)


class NoRedirect(urllib.request.HTTPRedirectHandler):
    def redirect_request(self, *args, **kwargs):
        return None


def hand_to_program(url):
    scheme = url.split(":", 1)[0]
    key = f"HKCU\\Software\\Classes\\{scheme}\\shell\\open\\command"
    query = subprocess.run(["wine", "reg", "query", key, "/ve"], capture_output=True, text=True)
    found = re.search(r"REG_(?:EXPAND_)?SZ\s+(.+)", query.stdout)
    if not found:
        log(f"no handler registered for {scheme}: (no {key}); {url} is dropped")
        return
    command = [part.replace("%1", url) for part in shlex.split(found.group(1).strip())]
    log(f"handing {url} to the program ({command[0]})")
    subprocess.Popen(["wine", *command], stdout=subprocess.DEVNULL, stderr=subprocess.DEVNULL)


def visit(url):
    parts = urllib.parse.urlsplit(url)
    if parts.hostname == "appleid.apple.com":
        url = urllib.parse.urljoin(SERVICE, "/auth/apple/authorize") + ("?" + parts.query if parts.query else "")
        log(f"Apple sign-in page -> {url}")
    opener = urllib.request.build_opener(NoRedirect)
    for _ in range(10):
        if not url.lower().startswith(("http://", "https://")):
            hand_to_program(url)
            return
        try:
            response = opener.open(url, timeout=30)
            body = response.read().decode("utf-8", "replace")
            log(f"GET {url} -> {response.status} ({len(body)} bytes)")
            if '<form method="get">' in body and 'name="email"' in body and "email=" not in url:
                url += ("&" if "?" in url else "?") + urllib.parse.urlencode({"email": EMAIL})
                log(f"filling in the sign-in form with {EMAIL}")
                continue
            return
        except urllib.error.HTTPError as e:
            location = e.headers.get("Location")
            log(f"GET {url} -> {e.code}" + (f" -> {location}" if location else ""))
            if e.code not in (301, 302, 303, 307, 308) or not location:
                return
            url = urllib.parse.urljoin(url, location)
        except OSError as e:
            log(f"GET {url} failed: {e}")
            return


if __name__ == "__main__":
    for arg in sys.argv[1:]:
        log(f"opened {arg}")
        visit(arg)
