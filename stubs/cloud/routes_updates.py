# Stand-in for the maker's update server (release.json and the installer), which can't be had.
# Nothing is canned: a release is published by placing release.json ({"Version", "Size", "Sha256"})
# and RenroVo-Setup-<Version>.exe in <data>/release/ (a README step or a test does it).
import base64, json, os
import cloud

P = "carniceria-local-actualizaciones/api/v1/"


def _release():
    path = os.path.join(cloud.DATA, "release", "release.json")
    if not os.path.exists(path):
        return None
    with open(path, encoding="utf-8") as f:
        return json.load(f)


def release(state, body, headers):
    r = _release()
    return (200, r) if r else (404, {"Message": "No hay actualizaciones publicadas."})


def installer(state, body, headers):
    # The bytes go in base64, as the cloud backups do.
    r = _release()
    path = r and os.path.join(cloud.DATA, "release", "RenroVo-Setup-%s.exe" % r.get("Version"))
    if not r or body.get("Version") != r.get("Version") or not os.path.exists(path):
        return 404, {"Message": "Esa versión no está publicada."}
    with open(path, "rb") as f:
        return 200, {"Version": r["Version"], "Data": base64.b64encode(f.read()).decode()}


ROUTES = {P + "release.json": release, P + "installer": installer}
