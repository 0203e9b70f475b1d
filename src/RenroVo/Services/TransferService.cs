/*
 * Moves stock between branches of one business. Each local stock change is written in a single
 * database transaction together with a transfer_outbox row, and TickAsync later replays that
 * outbox to the cloud and stores incoming documents in transfer_receipts. Enviar removes stock and
 * queues a send. Recibir adds a pending document's stock and queues a receipt. Devolver creates a
 * return document, removes the stock again if it had been received, and queues a return. All three
 * need row 1 of transfer_state to be enabled, since Secuencia numbers each operation from it.
 * Ticks run only on the primary computer, one at a time, and a 409 from the cloud stops them until
 * transfers are enabled again.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Kodomo.Access;
using Kodomo.Access.Backups;
using Kodomo.Access.Transfers;
using RenroVo.Core.Interfaces;
using RenroVo.Core.Models;
using RenroVo.Data.Repositories;

namespace RenroVo.Services
{
    /// <summary>Device token and branch the transfer calls are made with.</summary>
    public sealed class TransferConnection
    {
        /// <summary>
        /// This token is sent with every transfer call except enabling, which uses the owner's
        /// account token.
        /// </summary>
        public string DeviceToken { get; set; }
        public TransferContext Context { get; set; }
    }

    /// <summary>
    /// Traspasos de mercancía entre sucursales del mismo negocio. Cada cambio de existencia queda
    /// en la base junto con su operación en transfer_outbox; TickAsync la manda a la nube y trae
    /// los documentos que llegaron a esta sucursal.
    /// </summary>
    public sealed class TransferService
    {
        private readonly IDbConnectionFactory factory;
        private readonly ITransferClient client;
        /// <summary>
        /// The connection is fetched again on each use. Null means the database is not bound to a
        /// branch: Conexion turns that into an error, while TickAsync just skips.
        /// </summary>
        private readonly Func<TransferConnection> connection;
        /// <summary>
        /// This check runs on every tick. Only the computer it reports as primary talks to the
        /// cloud; the others still write outbox rows locally.
        /// </summary>
        private readonly Func<bool> isPrimary;
        private readonly AppSession session;
        /// <summary>
        /// Lets one TickAsync run at a time; a second tick returns at once instead of waiting.
        /// </summary>
        private readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);
        /// <summary>Message of the last failed tick; null after a good one.</summary>
        public string LastError { get; private set; }

        public TransferService(IDbConnectionFactory factory, ITransferClient client,
            Func<TransferConnection> connection, Func<bool> isPrimary, AppSession session)
        {
            this.factory = factory;
            this.client = client;
            this.connection = connection;
            this.isPrimary = isPrimary;
            this.session = session;
        }

        /// <summary>Enables transfers for the bound branch with the owner's verified account.</summary>
        public async Task HabilitarDesdeCuentaAsync(CloudReply owner, Usuario authority)
        {
            var cn = connection() ?? throw new InvalidOperationException("Vincula esta base a una sucursal antes de habilitar los traspasos.");
            // The owner reply must be "verified" and belong to the same account as the bound
            // branch, and an authority user must be given; otherwise nothing is sent.
            if (authority == null || owner == null || owner.State != "verified" || owner.AccountId != cn.Context.AccountId)
                throw new InvalidOperationException("La cuenta verificada no es la dueña de esta sucursal.");
            // The cloud is called before anything is written, so a failed request leaves
            // transfer_state unchanged. The epoch it returns is stored and sent with later calls.
            var reply = await client.RequestAsync("transfers/enable", owner.Token, new { Context = cn.Context }, null).ConfigureAwait(false);
            var context = cn.Context;
            // Keeps a single row with id 1. Enabling again overwrites the context and the epoch,
            // sets enabled to 1 and clears blocked_reason, which is how a branch blocked by a 409
            // resumes. Columns not listed in the update, such as the sequences and sync_cursor,
            // keep their values.
            using (var c = factory.CreateOpenConnection())
                c.Execute(@"INSERT INTO transfer_state (id, account_id, business_id, branch_id, database_id, device_id, generation, epoch, enabled)
                            VALUES (1, @AccountId, @BusinessId, @BranchId, @DatabaseId, @DeviceId, @Generation, @epoch, 1)
                            ON CONFLICT(id) DO UPDATE SET account_id = excluded.account_id, business_id = excluded.business_id,
                              branch_id = excluded.branch_id, database_id = excluded.database_id, device_id = excluded.device_id,
                              generation = excluded.generation, epoch = excluded.epoch, enabled = 1, blocked_reason = NULL",
                    new { context.AccountId, context.BusinessId, context.BranchId, context.DatabaseId, context.DeviceId, context.Generation, epoch = reply.Epoch });
        }

        /// <summary>Null until transfers are enabled in this database.</summary>
        public TransferLocalState Estado()
        {
            using (var c = factory.CreateOpenConnection())
                return c.QueryFirstOrDefault<TransferLocalState>("SELECT * FROM transfer_state WHERE id = 1");
        }

        /// <summary>Other branches of this business.</summary>
        public List<CloudBranch> ListarSucursales()
        {
            var cn = Conexion();
            // When transfers are not enabled, Estado() is null, so no epoch is passed.
            var reply = client.RequestAsync("transfers/branches", cn.DeviceToken, new { Context = cn.Context }, Estado()?.Epoch).GetAwaiter().GetResult();
            // The cloud's list may include this branch, so it is filtered out; a null list becomes
            // an empty one.
            return (reply.Branches ?? new List<CloudBranch>()).Where(b => b.Id != cn.Context.BranchId).ToList();
        }

        /// <summary>Stock leaves this branch now; the document goes out on the next tick. Returns its id.</summary>
        public string Enviar(string destinoBranchId, int productoId, decimal cantidad, string nota)
        {
            if (cantidad <= 0) throw new ArgumentException("La cantidad debe ser mayor a cero.");
            var cn = Conexion();
            if (string.IsNullOrEmpty(destinoBranchId) || destinoBranchId == cn.Context.BranchId) throw new ArgumentException("Elige otra sucursal del negocio.");
            using (var c = factory.CreateOpenConnection())
            using (var tx = c.BeginTransaction())
            {
                // Only the product's identifying fields travel in the document, and the receiving
                // branch matches them in ProductoLocal.
                var p = c.QueryFirstOrDefault<Producto>("SELECT id, clave, codigo_barras, nombre, unidad FROM productos WHERE id = @productoId", new { productoId }, tx)
                    ?? throw new InvalidOperationException("El producto no existe.");
                // DocumentId is a 32-character hex GUID, and Movimiento uses its first 8
                // characters as the inventory reference.
                var q = new TransferReceiptRequest
                {
                    DocumentId = Guid.NewGuid().ToString("N"), Kind = "envio", FromBranchId = cn.Context.BranchId, FromBranchName = cn.Context.BranchName,
                    ToBranchId = destinoBranchId, Clave = p.Clave, CodigoBarras = p.CodigoBarras, Nombre = p.Nombre, Unidad = p.Unidad,
                    Cantidad = cantidad, Nota = nota, Fecha = DateTime.Now
                };
                // The sequence is taken first: when transfers are not enabled it throws, and the
                // transaction is disposed without Commit before stock changes.
                var seq = Secuencia(c, tx);
                // The quantity is negative so that Movimiento subtracts it. With existencia 3 and
                // cantidad 5 the result would be -2, so it throws and nothing is saved.
                Movimiento(c, tx, p.Id, "salida", -cantidad, "Traspaso a otra sucursal" + (string.IsNullOrWhiteSpace(nota) ? "" : ": " + nota), q.DocumentId);
                Outbox(c, tx, "send", q, null, seq);
                // The stock change, the inventory row, the sequence increment and the outbox row
                // are saved together; a throw at any earlier point leaves none of them.
                tx.Commit();
                return q.DocumentId;
            }
        }

        /// <summary>Documents that arrived at this branch and are still to be received.</summary>
        public List<TransferLocalReceipt> Pendientes() => Recepciones("pendiente");

        /// <summary>Documents already received here, which can still be returned.</summary>
        public List<TransferLocalReceipt> Recibidos() => Recepciones("recibido");

        /// <summary>Stock enters this branch; the receipt goes to the cloud on the next tick.</summary>
        public void Recibir(string id)
        {
            using (var c = factory.CreateOpenConnection())
            using (var tx = c.BeginTransaction())
            {
                // Only a receipt still in phase pendiente can be received, so a second call for
                // the same id throws.
                var r = Recepcion(c, tx, id, "pendiente");
                var q = r.Request;
                var seq = Secuencia(c, tx);
                // If no local product matches, this throws and the receipt stays pendiente until
                // the product is created.
                Movimiento(c, tx, ProductoLocal(c, tx, q), "entrada", q.Cantidad, (q.Kind == "devolucion" ? "Devolución de traspaso de " : "Traspaso de ") + q.FromBranchName, q.DocumentId);
                // The user id is 0 when no one is logged in.
                c.Execute("UPDATE transfer_receipts SET phase = 'recibido', local_sequence = @seq, user_id = @user WHERE id = @id", new { seq, user = session.UsuarioActual?.Id ?? 0, id }, tx);
                // The outbox row carries the local receipt id along with the original document.
                Outbox(c, tx, "receipt", q, r.Id, seq);
                tx.Commit();
            }
        }

        /// <summary>
        /// Sends a document back to the branch it came from. Stock that was already received leaves
        /// this branch again.
        /// </summary>
        public void Devolver(string id, string motivo)
        {
            // The reason is required because it becomes the return document's Nota.
            if (string.IsNullOrWhiteSpace(motivo)) throw new ArgumentException("Escribe el motivo de la devolución.");
            var cn = Conexion();
            using (var c = factory.CreateOpenConnection())
            using (var tx = c.BeginTransaction())
            {
                // Receipts in phase pendiente or recibido qualify; one already devuelto cannot be
                // returned again.
                var r = Recepcion(c, tx, id, "pendiente", "recibido");
                var q = r.Request;
                // The return is a new document sent back to the original sender: ToBranchId is the
                // original FromBranchId, and ReturnOf points to the original.
                var back = new TransferReceiptRequest
                {
                    DocumentId = Guid.NewGuid().ToString("N"), Kind = "devolucion", ReturnOf = q.DocumentId, FromBranchId = cn.Context.BranchId,
                    FromBranchName = cn.Context.BranchName, ToBranchId = q.FromBranchId, Clave = q.Clave, CodigoBarras = q.CodigoBarras,
                    Nombre = q.Nombre, Unidad = q.Unidad, Cantidad = q.Cantidad, Nota = motivo, Fecha = DateTime.Now
                };
                var seq = Secuencia(c, tx);
                // Stock leaves only if it had entered. Returning a received 10 kg removes 10 kg,
                // while returning a pending document changes only its phase.
                if (r.Phase == "recibido")
                    Movimiento(c, tx, ProductoLocal(c, tx, q), "salida", -q.Cantidad, "Devolución de traspaso a " + q.FromBranchName + ": " + motivo, back.DocumentId);
                var json = Json(back);
                // The return's payload and hash are also kept locally in transfer_returns,
                // alongside the outbox row.
                c.Execute(@"INSERT INTO transfer_returns (id, document_id, receipt_id, payload, payload_hash, phase, local_sequence, user_id)
                            VALUES (@DocumentId, @original, @receipt, @json, @hash, 'enviada', @seq, @user)",
                    new { back.DocumentId, original = q.DocumentId, receipt = r.Id, json, hash = Sha(json), seq, user = session.UsuarioActual?.Id ?? 0 }, tx);
                // Phase devuelto takes the document out of both Pendientes and Recibidos.
                c.Execute("UPDATE transfer_receipts SET phase = 'devuelto' WHERE id = @id", new { id }, tx);
                Outbox(c, tx, "return", back, r.Id, seq);
                tx.Commit();
            }
        }

        /// <summary>Sends the outbox in order, then fetches this branch's inbox. Never throws.</summary>
        public async Task TickAsync()
        {
            if (!await gate.WaitAsync(0).ConfigureAwait(false)) return;
            try
            {
                var st = Estado();
                var cn = connection();
                // Any of these conditions ends the tick without an error, and LastError keeps its
                // earlier value.
                if (st == null || !st.Enabled || st.BlockedReason != null || cn == null || !isPrimary()) return;
                List<TransferOutboxEntry> pending;
                using (var c = factory.CreateOpenConnection())
                    pending = c.Query<TransferOutboxEntry>("SELECT * FROM transfer_outbox ORDER BY local_sequence, id").AsList();
                foreach (var e in pending)
                {
                    // The route comes from the operation type (send, receipt or return), and the
                    // request is rebuilt from the stored payload and hash. A failed request leaves
                    // the loop, so this entry and the ones after it wait for the next tick, which
                    // resends them with the same OperationId and RequestHash.
                    await client.RequestAsync("transfers/" + e.OperationType, cn.DeviceToken, new { Context = cn.Context, e.OperationId, e.RequestHash, e.LocalSequence, e.ReceiptId, Request = TransferRepository.Decode<TransferReceiptRequest>(e.Payload, e.PayloadHash) }, st.Epoch).ConfigureAwait(false);
                    using (var c = factory.CreateOpenConnection())
                    using (var tx = c.BeginTransaction())
                    {
                        // An entry is deleted only after the cloud has answered it. If the process
                        // stops before the delete, the same operation is sent again.
                        c.Execute("DELETE FROM transfer_outbox WHERE operation_id = @OperationId", e, tx);
                        // server_ack_sequence only moves forward: if it is already 7, an entry
                        // with sequence 5 leaves it at 7.
                        c.Execute("UPDATE transfer_state SET server_ack_sequence = @LocalSequence WHERE id = 1 AND server_ack_sequence < @LocalSequence", e, tx);
                        tx.Commit();
                    }
                }
                // The inbox is fetched only after the whole outbox went through, using the cursor
                // read at the start of the tick.
                var inbox = await client.RequestAsync("transfers/inbox", cn.DeviceToken, new { Context = cn.Context, Cursor = st.SyncCursor }, st.Epoch).ConfigureAwait(false);
                using (var c = factory.CreateOpenConnection())
                using (var tx = c.BeginTransaction())
                {
                    foreach (var d in inbox.Documents ?? new List<TransferReceiptRequest>())
                    {
                        // Documents already stored under the same document_id are skipped, so a
                        // document delivered again does not create a duplicate receipt.
                        if (c.ExecuteScalar<long>("SELECT COUNT(*) FROM transfer_receipts WHERE document_id = @DocumentId", d, tx) > 0) continue;
                        var json = Json(d);
                        c.Execute("INSERT INTO transfer_receipts (id, document_id, payload, payload_hash, phase, user_id) VALUES (@id, @DocumentId, @json, @hash, 'pendiente', 0)",
                            new { id = Guid.NewGuid().ToString("N"), d.DocumentId, json, hash = Sha(json) }, tx);
                    }
                    // The cursor only moves forward, and it is saved in the same transaction as
                    // the new receipts, so a failure leaves both unchanged.
                    c.Execute("UPDATE transfer_state SET sync_cursor = @Cursor WHERE id = 1 AND sync_cursor < @Cursor", inbox, tx);
                    tx.Commit();
                }
                // LastError is cleared only after a tick completes.
                LastError = null;
            }
            catch (CloudRequestException e) when (e.StatusCode == 409)
            {
                // The cloud no longer accepts this branch's epoch or generation: stop until the
                // owner enables transfers again.
                LastError = e.Message;
                // Writing the block reason is best effort. Once it is set, later ticks stop at the
                // check above until HabilitarDesdeCuentaAsync clears it.
                try { using (var c = factory.CreateOpenConnection()) c.Execute("UPDATE transfer_state SET blocked_reason = @Message WHERE id = 1", new { e.Message }); } catch { }
            }
            catch (Exception e) { LastError = e.Message; }
            finally { gate.Release(); }
        }

        private TransferConnection Conexion()
        {
            return connection() ?? throw new InvalidOperationException("Esta base no está vinculada a una sucursal del negocio.");
        }

        private List<TransferLocalReceipt> Recepciones(string phase)
        {
            using (var c = factory.CreateOpenConnection())
                return c.Query<TransferLocalReceipt>("SELECT * FROM transfer_receipts WHERE phase = @phase ORDER BY rowid", new { phase }).AsList();
        }

        private static TransferLocalReceipt Recepcion(IDbConnection c, IDbTransaction tx, string id, params string[] phases)
        {
            // Dapper expands the phases array into the IN list.
            return c.QueryFirstOrDefault<TransferLocalReceipt>("SELECT * FROM transfer_receipts WHERE id = @id AND phase IN @phases", new { id, phases }, tx)
                ?? throw new InvalidOperationException("El traspaso ya no está pendiente.");
        }

        /// <summary>Needs enabled transfers: the sequence lives in transfer_state.</summary>
        private static long Secuencia(IDbConnection c, IDbTransaction tx)
        {
            // The update also serves as the check: no row changed means there is no state row or
            // transfers are disabled. The increment and the read share the caller's transaction,
            // so a value of 41 becomes 42 for this operation.
            if (c.Execute("UPDATE transfer_state SET local_stock_sequence = local_stock_sequence + 1 WHERE id = 1 AND enabled = 1", null, tx) == 0)
                throw new InvalidOperationException("Los traspasos no están habilitados. El dueño debe habilitarlos con su cuenta.");
            return c.ExecuteScalar<long>("SELECT local_stock_sequence FROM transfer_state WHERE id = 1", null, tx);
        }

        /// <summary>The same product here: by clave, then barcode, then name.</summary>
        private static int ProductoLocal(IDbConnection c, IDbTransaction tx, TransferReceiptRequest q)
        {
            // Clave and barcode are compared trimmed and without regard to case, while the name
            // must match exactly; LIMIT 1 applies to the whole UNION ALL. NULLIF turns a blank
            // clave or barcode into NULL, which matches no row, so a blank key never matches
            // products whose key is also blank.
            var id = c.ExecuteScalar<int?>(@"SELECT id FROM productos WHERE TRIM(clave) = NULLIF(TRIM(@Clave), '') COLLATE NOCASE
                     UNION ALL SELECT id FROM productos WHERE TRIM(codigo_barras) = NULLIF(TRIM(@CodigoBarras), '') COLLATE NOCASE
                     UNION ALL SELECT id FROM productos WHERE nombre = @Nombre LIMIT 1", q, tx);
            return id ?? throw new InvalidOperationException("El producto " + q.Nombre + " (clave " + q.Clave + ") no existe en esta sucursal. Dalo de alta con la misma clave y vuelve a intentarlo.");
        }

        /// <summary>Signed change of stock with its kardex row, as InventarioRepository does, inside the caller's transaction.</summary>
        private void Movimiento(IDbConnection c, IDbTransaction tx, int productoId, string tipo, decimal cantidad, string motivo, string documento)
        {
            // The new stock is the current existencia plus the signed quantity, so 12.5 plus -4
            // gives 8.5. The negative check applies only to withdrawals, so an entry is never
            // refused.
            var resultante = c.ExecuteScalar<decimal>("SELECT existencia FROM productos WHERE id = @productoId", new { productoId }, tx) + cantidad;
            if (cantidad < 0 && resultante < 0) throw new ArgumentException("La existencia resultante no puede ser negativa.");
            var f = DateTime.Now;
            c.Execute("UPDATE productos SET existencia = @resultante, fecha_modificacion = @f WHERE id = @productoId", new { resultante, f, productoId }, tx);
            // The reference is "Traspaso " plus the first 8 characters of the document id. The
            // user may be null here, whereas the transfer tables store 0.
            c.Execute(@"INSERT INTO inventario_movimientos (producto_id, tipo, cantidad, existencia_resultante, motivo, referencia, usuario_id, fecha)
                        VALUES (@productoId, @tipo, @cantidad, @resultante, @motivo, @referencia, @usuario, @f)",
                new { productoId, tipo, cantidad, resultante, motivo, referencia = "Traspaso " + documento.Substring(0, 8), usuario = session.UsuarioActual?.Id, f }, tx);
        }

        private static void Outbox(IDbConnection c, IDbTransaction tx, string type, TransferReceiptRequest q, string receipt, long seq)
        {
            var json = Json(q);
            var hash = Sha(json);
            // Each row gets its own operation_id. request_hash covers the type, a newline and the
            // payload hash, so the same payload under another operation type gets a different
            // hash.
            c.Execute(@"INSERT INTO transfer_outbox (operation_id, operation_type, document_id, receipt_id, payload, payload_hash, request_hash, local_sequence)
                        VALUES (@op, @type, @DocumentId, @receipt, @json, @hash, @request, @seq)",
                new { op = Guid.NewGuid().ToString("N"), type, q.DocumentId, receipt, json, hash, request = Sha(type + "\n" + hash), seq }, tx);
        }

        /// <summary>
        /// The stored text is exactly the WireJson bytes, so the hash taken from it matches what is
        /// sent.
        /// </summary>
        private static string Json(object value) => Encoding.UTF8.GetString(WireJson.Encode(value));

        private static string Sha(string text)
        {
            // Returns the SHA-256 of the UTF-8 text as 64 lowercase hex characters.
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();
        }
    }
}
