# Stand-in for the maker's cloud: sales reports by e-mail (EmailReportClient), which can't be had.
# An address is confirmed with a mailed code, which registers the sending database's report key
# (ReportIdentity); each report must be signed with that key and is mailed once per period.
# Keeps what it is sent in state["reports"].
import uuid
from cloud import issue_code, mail, rsa_verify, take_code

P = "carniceria-local-informes/api/v1/"


def _s(state):
    return state.setdefault("reports", {"requests": {}, "keys": {}, "sent": {}})


def verify_start(state, body, headers):
    email = str(body.get("Email") or "").strip().lower()
    if "@" not in email or not body.get("KeyId") or not body.get("Modulus"):
        return 400, {"Message": "Escribe un correo válido para los informes."}
    rid, code = issue_code(_s(state)["requests"], "report", dict({k: body.get(k) for k in ("KeyId", "Modulus", "Exponent", "Machine")}, Email=email))
    mail(state, email, "Confirma el correo de informes",
         "%s quiere enviarte sus informes de ventas.\nCódigo de confirmación: %s\nVence en 15 minutos." % (body.get("Business") or "RenroVo", code))
    return 200, {"RequestId": rid, "RetryAfterSeconds": 30, "Message": "Te enviamos un código a %s." % email}


def verify_confirm(state, body, headers):
    r, error = take_code(_s(state)["requests"], body, "report")
    if error:
        return error
    _s(state)["keys"][r["KeyId"]] = {k: r[k] for k in ("Modulus", "Exponent", "Machine", "Email")}
    return 200, {"Message": "Correo de informes confirmado."}


def check_proof(state, proof, method, canonical):
    """True when proof ("<KeyId>:<base64 signature>" of method + "\\n" + canonical, as
    EmailReportService.CloudProof makes it) is signed by a confirmed report key."""
    key_id, _, signature = str(proof or "").partition(":")
    key = _s(state)["keys"].get(key_id)
    return bool(key) and rsa_verify(key["Modulus"], key["Exponent"], (method + "\n" + canonical).encode("utf-8"), signature)


def send(state, body, headers):
    fields = [str(body.get(k) or "") for k in ("KeyId", "Machine", "Email", "Periodo", "Texto")]
    key = _s(state)["keys"].get(fields[0])
    if not key or key["Email"] != fields[2] or not rsa_verify(key["Modulus"], key["Exponent"], "\n".join(fields).encode("utf-8"), body.get("Firma")):
        return 403, {"Message": "Este equipo no está autorizado para enviar informes. Confirma el correo de nuevo."}
    sent = _s(state)["sent"]
    done = sent.get(fields[0] + "/" + fields[3])
    if done:
        return 200, {"RequestId": done, "Message": "El informe ya se había recibido."}
    sent[fields[0] + "/" + fields[3]] = rid = uuid.uuid4().hex
    mail(state, fields[2], fields[4].split("\n", 1)[0], fields[4])
    return 200, {"RequestId": rid, "Message": "Informe aceptado."}


ROUTES = {P + "reports/verify/start": verify_start, P + "reports/verify/confirm": verify_confirm, P + "reports/send": send}
