# Stand-in for the maker's support centre (requests sent from CentroSoporteForm), which can't be had.
# Keeps each request, with the machine code it carries, in state["support"], appends it to
# <data>/soporte.txt and answers with the ticket number it assigned.
import os, time
import cloud

P = "carniceria-local-soporte/api/v1/"


def ticket(state, body, headers):
    f = {k: str(body.get(k) or "").strip() for k in ("Name", "Contact", "Message", "Machine", "Version", "Business")}
    if not f["Name"] or not f["Contact"] or not f["Message"]:
        return 400, {"Message": "Escribe tu nombre, un teléfono o correo y tu mensaje."}
    tickets = state.setdefault("support", [])
    f.update(Ticket="S-%05d" % (len(tickets) + 1), Time=time.strftime("%Y-%m-%d %H:%M:%S"))
    tickets.append(f)
    with open(os.path.join(cloud.DATA, "soporte.txt"), "a", encoding="utf-8") as out:
        out.write("=== %(Ticket)s %(Time)s\nNegocio: %(Business)s\nNombre: %(Name)s\nContacto: %(Contact)s\n"
                  "Equipo: %(Machine)s\nVersión: %(Version)s\n\n%(Message)s\n\n" % f)
    return 200, {"Ticket": f["Ticket"], "Message": "Recibimos tu solicitud."}


ROUTES = {P + "tickets": ticket}
