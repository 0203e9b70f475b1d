# Stand-in for the maker's cloud: Kodomo accounts, businesses and branches, devices, cloud backups
# (CloudClient) and transfers between branches (TransferClient), which can't be had.
# Accounts are created, opened and reset with mailed codes; an owner token manages the owner's
# businesses; a device token belongs to the one device that holds a branch and is revoked when
# another device takes the branch over. Backups are kept as files in <data>/backups/<branch>/.
# Keeps what it is sent in state["cloud"].
import base64, hashlib, hmac, os, secrets, time, uuid
import cloud
from cloud import issue_code, mail, take_code
from routes_reports import check_proof

P = "carniceria-local-respaldos/api/v1/"
T = "carniceria-local-traspasos/api/v1/"


def _s(state):
    return state.setdefault("cloud", {"requests": {}, "accounts": {}, "tokens": {}, "businesses": {}, "branches": {},
                                      "devices": {}, "docs": [], "ops": {}})


def _pw(password, salt):
    return hashlib.pbkdf2_hmac("sha256", str(password or "").encode("utf-8"), salt.encode(), 100000).hex()


def _bearer(headers):
    return headers.get("authorization", "").partition("Bearer ")[2].strip()


def _owner(state, headers):
    t = _s(state)["tokens"].get(_bearer(headers))
    return t["AccountId"] if t and t["Expires"] > time.time() else None


def _device(state, headers):
    d = _s(state)["devices"].get(_bearer(headers))
    return d if d and not d.get("Revoked") else None


def _public(b):
    return {k: b[k] for k in ("Id", "Name", "BusinessId", "Business", "DatabaseId", "Generation")}


# ---- accounts

def account_start(state, body, headers):
    s, action, email = _s(state), body.get("Action"), str(body.get("Email") or "").strip().lower()
    a = s["accounts"].get(email)
    if action == "register":
        if a:
            return 409, {"Message": "Ya existe una cuenta con ese correo. Inicia sesión o recupera tu contraseña."}
    elif action == "login":
        if not a or not hmac.compare_digest(a["Hash"], _pw(body.get("Password"), a["Salt"])):
            return 401, {"Message": "El correo o la contraseña no son correctos."}
    elif action == "reset":
        if not a:
            return 404, {"Message": "No hay una cuenta con ese correo."}
    else:
        return 400, {"Message": "Operación de cuenta no válida."}
    salt = secrets.token_hex(8)
    rid, code = issue_code(s["requests"], action, {"Email": email, "Salt": salt, "Hash": _pw(body.get("Password"), salt)})
    mail(state, email, "Código de tu cuenta Kodomo", "Tu código para %s es %s.\nVence en 15 minutos." % (
        {"register": "crear tu cuenta", "login": "iniciar sesión", "reset": "cambiar tu contraseña"}[action], code))
    return 200, {"RequestId": rid, "Message": "Te enviamos un código a %s." % email}


def account_confirm(state, body, headers):
    s = _s(state)
    pending = s["requests"].get(str(body.get("RequestId") or ""))
    r, error = take_code(s["requests"], body, pending["Kind"] if pending else "")
    if error:
        return error
    if r["Kind"] == "register" and r["Email"] in s["accounts"]:
        return 409, {"Message": "Ya existe una cuenta con ese correo."}
    a = s["accounts"].setdefault(r["Email"], {"AccountId": uuid.uuid4().hex})
    if r["Kind"] != "login":
        a.update(Salt=r["Salt"], Hash=r["Hash"])
    token, expires = secrets.token_urlsafe(32), int(time.time()) + 12 * 3600
    s["tokens"][token] = {"AccountId": a["AccountId"], "Expires": expires}
    return 200, {"AccountId": a["AccountId"], "Email": r["Email"], "Token": token, "Expires": expires, "State": "verified"}


# ---- businesses, branches and devices

def _new_device(state, branch, name):
    s = _s(state)
    for d in s["devices"].values():
        if d["BranchId"] == branch["Id"]:
            d["Revoked"] = True
    token, device = secrets.token_urlsafe(32), uuid.uuid4().hex
    s["devices"][token] = {"DeviceId": device, "BranchId": branch["Id"], "Name": name}
    branch["Primary"] = device
    return 200, {"Branch": _public(branch), "DeviceId": device, "DeviceToken": token}


def _add_branch(state, business, body):
    s = _s(state)
    if not body.get("DatabaseId") or any(b["DatabaseId"] == body["DatabaseId"] for b in s["branches"].values()):
        return 409, {"Message": "Esta base ya es una sucursal en la nube."}
    b = {"Id": uuid.uuid4().hex, "Name": str(body.get("Branch") or "Sucursal"), "BusinessId": business["Id"],
         "Business": business["Name"], "DatabaseId": body["DatabaseId"], "Generation": 1, "Backups": []}
    s["branches"][b["Id"]] = b
    return _new_device(state, b, body.get("Device"))


def business_create(state, body, headers):
    owner = _owner(state, headers)
    if not owner:
        return 401, {"Message": "Vuelve a verificar la cuenta del dueño."}
    business = {"Id": uuid.uuid4().hex, "Name": str(body.get("Business") or "").strip(), "Owner": owner}
    if not business["Name"]:
        return 400, {"Message": "Escribe el nombre del negocio."}
    status, reply = _add_branch(state, business, body)
    if status == 200:
        _s(state)["businesses"][business["Id"]] = business
    return status, reply


def branches_create(state, body, headers):
    business = _s(state)["businesses"].get(str(body.get("BusinessId") or ""))
    if not business or business["Owner"] != _owner(state, headers):
        return 403, {"Message": "Ese negocio no pertenece a la cuenta verificada."}
    return _add_branch(state, business, body)


def _owned_branch(state, headers, branch_id):
    b = _s(state)["branches"].get(str(branch_id or ""))
    owner = _owner(state, headers)
    return b if b and owner and _s(state)["businesses"][b["BusinessId"]]["Owner"] == owner else None


def branches_list(state, body, headers):
    owner = _owner(state, headers)
    if not owner:
        return 401, {"Message": "Vuelve a verificar la cuenta del dueño."}
    s = _s(state)
    return 200, {"Branches": [_public(b) for b in s["branches"].values() if s["businesses"][b["BusinessId"]]["Owner"] == owner]}


def branches_primary(state, body, headers):
    b = _owned_branch(state, headers, body.get("BranchId"))
    if not b or b["DatabaseId"] != body.get("DatabaseId"):
        return 403, {"Message": "Esa sucursal no pertenece a la cuenta verificada."}
    b["Generation"] += 1
    return _new_device(state, b, body.get("Device"))


def report_primary(state, body, headers):
    d = _device(state, headers)
    canonical = str(body.get("Canonical") or "")
    parts = canonical.split("\n")
    if not d or len(parts) < 4 or parts[2] != d["BranchId"] or parts[3] != d["DeviceId"] or not check_proof(state, body.get("Proof"), "POST", canonical):
        return 403, {"Message": "Este equipo no puede enviar los informes de la sucursal."}
    _s(state)["branches"][d["BranchId"]]["ReportPrimary"] = d["DeviceId"]
    return 200, {"Message": "Equipo principal de informes registrado."}


# ---- backups

def backups_upload(state, body, headers):
    d = _device(state, headers)
    if not d:
        return 403, {"Message": "Este equipo ya no es el principal de la sucursal."}
    data = base64.b64decode(body.get("Data") or "")
    if hashlib.sha256(data).hexdigest() != str(body.get("Sha256") or "").lower():
        return 400, {"Message": "El respaldo llegó dañado."}
    folder = os.path.join(cloud.DATA, "backups", d["BranchId"])
    os.makedirs(folder, exist_ok=True)
    name = "%d-%s.zip" % (time.time() * 1000, uuid.uuid4().hex[:8])
    with open(os.path.join(folder, name), "wb") as f:
        f.write(data)
    _s(state)["branches"][d["BranchId"]]["Backups"].append({"File": name, "Name": body.get("Name"), "Bytes": len(data), "Time": int(time.time())})
    return 200, {"Message": "Respaldo guardado en la nube."}


def backups_latest(state, body, headers):
    b = _owned_branch(state, headers, body.get("BranchId"))
    if not b:
        return 403, {"Message": "Esa sucursal no pertenece a la cuenta verificada."}
    if not b["Backups"]:
        return 404, {"Message": "La sucursal aún no tiene respaldos en la nube."}
    last = b["Backups"][-1]
    with open(os.path.join(cloud.DATA, "backups", b["Id"], last["File"]), "rb") as f:
        return 200, {"Message": last["Name"], "Data": base64.b64encode(f.read()).decode()}


# ---- transfers

def transfers_enable(state, body, headers):
    ctx = body.get("Context") or {}
    b = _owned_branch(state, headers, ctx.get("BranchId"))
    if not b or b["DatabaseId"] != ctx.get("DatabaseId"):
        return 403, {"Message": "Esa sucursal no pertenece a la cuenta verificada."}
    b["Epoch"] = uuid.uuid4().hex
    return 200, {"Epoch": b["Epoch"], "Message": "Traspasos habilitados."}


def _transfer_branch(state, body, headers):
    """(branch, None) for the device's branch, or (None, error)."""
    d = _device(state, headers)
    ctx = body.get("Context") or {}
    if not d or ctx.get("BranchId") != d["BranchId"]:
        return None, (403, {"Message": "Este equipo ya no es el principal de la sucursal."})
    b = _s(state)["branches"][d["BranchId"]]
    if not b.get("Epoch"):
        return None, (409, {"Message": "Los traspasos de esta sucursal no están habilitados. El dueño debe habilitarlos con su cuenta."})
    if ctx.get("Generation") != b["Generation"] or headers.get("x-transfer-epoch") != b["Epoch"]:
        return None, (409, {"Message": "Los traspasos de esta sucursal se habilitaron en otro equipo. El dueño debe habilitarlos de nuevo."})
    return b, None


def _operation(kind):
    def handler(state, body, headers):
        b, error = _transfer_branch(state, body, headers)
        if error:
            return error
        s, op = _s(state), str(body.get("OperationId") or "")
        if op in s["ops"]:
            return (200, {"Message": "Operación ya recibida."}) if s["ops"][op] == body.get("RequestHash") else (409, {"Message": "Operación repetida con otro contenido."})
        q = body.get("Request") or {}
        docs = {x["Request"]["DocumentId"]: x for x in s["docs"]}
        if kind == "send":
            target = s["branches"].get(str(q.get("ToBranchId") or ""))
            if not target or target["BusinessId"] != b["BusinessId"] or target["Id"] == b["Id"] or q.get("FromBranchId") != b["Id"]:
                return 400, {"Message": "La sucursal destino no es de este negocio."}
        else:
            original = docs.get(q.get("ReturnOf") if kind == "return" else q.get("DocumentId"))
            if not original or original["To"] != b["Id"] or original["State"] != "enviado" and not (kind == "return" and original["State"] == "recibido"):
                return 400, {"Message": "Ese traspaso no está pendiente en esta sucursal."}
            if kind == "return" and q.get("ToBranchId") != original["Request"]["FromBranchId"]:
                return 400, {"Message": "La devolución debe ir a la sucursal que envió."}
            original["State"] = "recibido" if kind == "receipt" else "devuelto"
        if kind != "receipt":
            s["docs"].append({"Seq": len(s["docs"]) + 1, "To": q["ToBranchId"], "State": "enviado", "Request": q})
        s["ops"][op] = body.get("RequestHash")
        return 200, {"Message": "Operación recibida."}
    return handler


def transfers_inbox(state, body, headers):
    b, error = _transfer_branch(state, body, headers)
    if error:
        return error
    cursor = int(body.get("Cursor") or 0)
    docs = [x for x in _s(state)["docs"] if x["To"] == b["Id"] and x["Seq"] > cursor]
    return 200, {"Documents": [x["Request"] for x in docs], "Cursor": max([cursor] + [x["Seq"] for x in docs])}


def transfers_branches(state, body, headers):
    b, error = _transfer_branch(state, body, headers)
    if error:
        return error
    return 200, {"Branches": [_public(x) for x in _s(state)["branches"].values() if x["BusinessId"] == b["BusinessId"]]}


ROUTES = {P + "account/start": account_start, P + "account/confirm": account_confirm,
          P + "business/create": business_create, P + "branches/create": branches_create,
          P + "branches/list": branches_list, P + "branches/primary": branches_primary,
          P + "devices/report-primary": report_primary,
          P + "backups/upload": backups_upload, P + "backups/latest": backups_latest,
          T + "transfers/enable": transfers_enable, T + "transfers/branches": transfers_branches,
          T + "transfers/inbox": transfers_inbox, T + "transfers/send": _operation("send"),
          T + "transfers/receipt": _operation("receipt"), T + "transfers/return": _operation("return")}
