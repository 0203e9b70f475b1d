# Stand-in for the maker's cloud: e-mail access (EmailAccessClient), which can't be had.
# Verifies an address with a mailed code, then resets a password with a mailed code or link.
# Keeps what it is sent in state["access"]; the sealed fields (Seal, Proof) are for the maker's
# key and are not read here.
import hmac, secrets, time, uuid
from cloud import issue_code, mail, take_code

P = "carniceria-local-acceso/api/v1/"
RETRY = 30


def _s(state):
    return state.setdefault("access", {"requests": {}, "accounts": {}, "receipts": []})


def _email(body):
    return str(body.get("Email") or "").strip().lower()


def email_start(state, body, headers):
    email = _email(body)
    if "@" not in email:
        return 400, {"Message": "Escribe un correo válido al que tengas acceso."}
    rid, code = issue_code(_s(state)["requests"], "email", {"Email": email, "UserId": body.get("UserId"),
                                                           "Username": body.get("Username"), "Machine": body.get("Machine")})
    mail(state, email, "Verifica tu correo de acceso",
         "%s: tu código para verificar este correo es %s.\nVence en 15 minutos." % (body.get("Business") or "RenroVo", code))
    return 200, {"RequestId": rid, "RetryAfterSeconds": RETRY, "Message": "Te enviamos un código a %s." % email}


def email_confirm(state, body, headers):
    r, error = take_code(_s(state)["requests"], body, "email")
    if error:
        return error
    accounts = _s(state)["accounts"]
    for old in [k for k, a in accounts.items() if (a["UserId"], a["Machine"]) == (r["UserId"], r["Machine"])]:
        del accounts[old]
    account, certificate = uuid.uuid4().hex, secrets.token_urlsafe(32)
    accounts[account] = {"Email": r["Email"], "UserId": r["UserId"], "Username": r["Username"],
                         "Machine": r["Machine"], "Certificate": certificate, "LastReset": 0}
    return 200, {"AccountId": account, "Certificate": certificate, "Message": "Correo verificado."}


def _account(state, body):
    a = _s(state)["accounts"].get(str(body.get("AccountId") or ""))
    return a if a and hmac.compare_digest(a["Certificate"], str(body.get("Certificate") or "")) else None


def reset_start(state, body, headers):
    a = _account(state, body)
    if not a or a["Email"] != _email(body):
        return 404, {"Message": "Ese correo no está verificado para este usuario."}
    if time.time() - a["LastReset"] < RETRY:
        return 429, {"Message": "Espera unos segundos antes de pedir otro correo."}
    a["LastReset"] = time.time()
    username = body.get("Username") or a["Username"]
    rid, code = issue_code(_s(state)["requests"], "reset", {"AccountId": body["AccountId"], "Email": a["Email"]})
    mail(state, a["Email"], "Recupera tu acceso",
         "Usuario: %s\nCódigo de autorización: %s\nEnlace: renrovo://restablecer?solicitud=%s&codigo=%s\n"
         "Vence en 15 minutos. Si no lo pediste, ignora este correo." % (username, code, rid, code))
    return 200, {"RequestId": rid, "RetryAfterSeconds": RETRY,
                 "Expires": _s(state)["requests"][rid]["Expires"], "Message": "Enviamos tu usuario y una autorización a %s." % a["Email"]}


def reset_confirm(state, body, headers):
    r, error = take_code(_s(state)["requests"], body, "reset")
    if error:
        return error
    r["Confirmed"] = True
    return 200, {"Message": "Autorización aceptada."}


def reset_receipt(state, body, headers):
    s = _s(state)
    if body.get("Id") and body["Id"] in s["receipts"]:
        return 200, {"Message": "Aviso ya recibido."}
    if body.get("Kind") == "emergency":
        a = _account(state, body)
        if not a:
            return 404, {"Message": "Cuenta desconocida."}
        text = "Se usó un código de emergencia para cambiar la contraseña de %s en el equipo %s." % (a["Username"], body.get("Machine"))
    else:
        r = s["requests"].get(str(body.get("RequestId") or ""))
        if not r or not r.get("Confirmed") or r["AccountId"] != body.get("AccountId"):
            return 404, {"Message": "Solicitud desconocida."}
        a = s["accounts"].get(r["AccountId"]) or {"Email": r["Email"], "Username": ""}
        text = "La contraseña de %s se cambió con la autorización enviada a este correo." % a["Username"]
    s["receipts"].append(body.get("Id"))
    mail(state, a["Email"], "Tu contraseña se cambió", text + "\nSi no fuiste tú, avisa al administrador del negocio.")
    return 200, {"Message": "Aviso recibido."}


ROUTES = {P + "email/start": email_start, P + "email/confirm": email_confirm, P + "reset/start": reset_start,
          P + "reset/confirm": reset_confirm, P + "reset/receipt": reset_receipt}
