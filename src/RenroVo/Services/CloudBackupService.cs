using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Dapper;
using Kodomo.Access;
using Kodomo.Access.Backups;
using RenroVo.Core.Interfaces;

namespace RenroVo.Services
{
    /// <summary>Cuenta, equipo y sucursal de nube de esta base.</summary>
    public sealed class CloudState
    {
        public string AccountId { get; set; }
        /// <summary>This machine's device; null until the machine is registered.</summary>
        public string DeviceId { get; set; }
        public string DeviceToken { get; set; }
        public CloudBranch Branch { get; set; }
    }

    /// <summary>
    /// Binds this database to a branch of the owner's business in the Kodomo cloud and uploads its
    /// backup packages from the device that holds the branch.
    /// </summary>
    public sealed class CloudBackupService
    {
        private readonly IDbConnectionFactory factory;
        private readonly string data;
        private readonly string version;
        private readonly bool localData;
        private readonly object gate = new object();
        public CloudClient Client { get; }
        /// <summary>(method, canonical) -> proof from the report identity.</summary>
        public Func<string, string, string> ReportProof { get; set; }
        /// <summary>Runs after this device took the branch over from another one.</summary>
        public Action AfterPrimaryReplacement { get; set; }
        /// <summary>Message of the last failed tick; null after a good one.</summary>
        public string LastError { get; private set; }

        public CloudBackupService(IDbConnectionFactory factory, string dataDirectory, string version,
            bool isLocalData)
        {
            this.factory = factory;
            data = Path.GetFullPath(dataDirectory);
            this.version = version;
            localData = isLocalData;
            Client = new CloudClient(CloudUrl("https://pos.example/carniceria-local-respaldos/api/v1/"));
        }

        /// <summary>RENROVO_CLOUD_URL (a loopback address, e.g. the stub cloud) replaces the host of a service URL.</summary>
        internal static string CloudUrl(string url)
        {
            return Uri.TryCreate(Environment.GetEnvironmentVariable("RENROVO_CLOUD_URL"), UriKind.Absolute, out var standIn) && standIn.IsLoopback
                ? new Uri(standIn, new Uri(url).AbsolutePath.TrimStart('/')).ToString() : url;
        }

        public string BoundAccount => Get("nube.cuenta-id");

        /// <summary>Null while the database is bound to no account.</summary>
        public CloudState State()
        {
            var k = Keys();
            if (string.IsNullOrEmpty(Value(k, "nube.cuenta-id"))) return null;
            var device = Device();
            return new CloudState
            {
                AccountId = k["nube.cuenta-id"],
                DeviceId = device?.DeviceId,
                DeviceToken = device?.DeviceToken,
                Branch = string.IsNullOrEmpty(Value(k, "nube.sucursal-id")) ? null : new CloudBranch
                {
                    Id = k["nube.sucursal-id"], Name = Value(k, "nube.sucursal"),
                    BusinessId = Value(k, "nube.negocio-id"), Business = Value(k, "nube.negocio"),
                    DatabaseId = Value(k, "nube.base-id"), Generation = int.TryParse(Value(k, "nube.generacion"), out var g) ? g : 0
                }
            };
        }

        /// <summary>True on the device that holds this database's branch.</summary>
        public bool IsPrimary()
        {
            var device = Device();
            return device != null && !string.IsNullOrEmpty(BoundAccount) && device.DeviceId == Get("nube.equipo-principal");
        }

        /// <summary>Branches of every business of the owner.</summary>
        public List<CloudBranch> Branches(CloudReply owner)
        {
            return Client.Send("branches/list", Verified(owner).Token, new { }).Branches ?? new List<CloudBranch>();
        }

        /// <summary>Creates a business whose first branch is this database.</summary>
        public CloudBranch BindBranch(CloudReply owner, string businessName, string branchName)
        {
            if (string.IsNullOrWhiteSpace(businessName)) throw new ArgumentException("Escribe el nombre del negocio.");
            return Bind(owner, "business/create", new { Business = businessName.Trim(), Branch = Name(branchName), DatabaseId = DatabaseId(), Device = Environment.MachineName, Version = version });
        }

        /// <summary>Adds this database as a new branch of an existing business of the owner.</summary>
        public CloudBranch JoinBusiness(CloudReply owner, string businessId, string branchName)
        {
            return Bind(owner, "branches/create", new { BusinessId = businessId, Branch = Name(branchName), DatabaseId = DatabaseId(), Device = Environment.MachineName, Version = version });
        }

        /// <summary>This device takes the bound branch over; the former device stops uploading.</summary>
        public CloudBranch MakePrimary(CloudReply owner)
        {
            var s = State();
            if (s?.Branch == null || Verified(owner).AccountId != s.AccountId) throw new InvalidOperationException("La cuenta verificada no es la dueña de esta sucursal.");
            var r = Client.Send("branches/primary", owner.Token, new { BranchId = s.Branch.Id, s.Branch.DatabaseId, Device = Environment.MachineName, Version = version });
            Save(owner.AccountId, r);
            AfterPrimaryReplacement?.Invoke();
            return r.Branch;
        }

        /// <summary>Uploads a package when one is due. Never throws; the failure stays in LastError.</summary>
        public void Tick(bool force)
        {
            if (!Monitor.TryEnter(gate)) return;
            try
            {
                if (State()?.Branch == null || !IsPrimary()) return;
                // One package a day unless forced.
                if (!force && DateTime.TryParse(Get("nube.ultimo-respaldo"), null, System.Globalization.DateTimeStyles.RoundtripKind, out var last) && DateTime.UtcNow - last.ToUniversalTime() < TimeSpan.FromHours(24)) return;
                BackupNow();
                LastError = null;
            }
            catch (Exception e) { LastError = e.Message; }
            finally { Monitor.Exit(gate); }
        }

        /// <summary>Makes a package with BackupPackageService and uploads it now.</summary>
        public void BackupNow()
        {
            lock (gate)
            {
                var s = State();
                if (s?.Branch == null || !IsPrimary()) throw new InvalidOperationException("Este equipo no es el principal de una sucursal en la nube.");
                var zip = new BackupPackageService(data).Create(Path.Combine(data, "nube-salida"), new BackupPackageManifest { AccountId = s.AccountId, BusinessId = s.Branch.BusinessId, BranchId = s.Branch.Id, DatabaseId = s.Branch.DatabaseId });
                try
                {
                    Client.Send("backups/upload", s.DeviceToken, new { Name = Path.GetFileName(zip), Sha256 = BackupArchive.Digest(zip), Data = Convert.ToBase64String(File.ReadAllBytes(zip)), Version = version });
                    Set(new Dictionary<string, string> { ["nube.ultimo-respaldo"] = DateTime.UtcNow.ToString("o") });
                }
                finally { File.Delete(zip); }
            }
        }

        /// <summary>
        /// Downloads the branch's latest package and checks it into stage. BackupPackageService.InstallRestore
        /// installs it afterwards.
        /// </summary>
        public BackupPackageManifest PrepareRestore(CloudReply owner, CloudBranch branch, string stage)
        {
            var r = Client.Send("backups/latest", Verified(owner).Token, new { BranchId = branch.Id });
            var zip = Path.Combine(Path.GetTempPath(), "renrovo-nube-" + Guid.NewGuid().ToString("N") + ".zip");
            File.WriteAllBytes(zip, Convert.FromBase64String(r.Data ?? ""));
            try { return BackupPackageService.PrepareRestore(zip, stage, owner, branch); }
            finally { File.Delete(zip); }
        }

        /// <summary>Hands the report identity's proof to the cloud, from the primary only.</summary>
        public bool EnsureReportPrimary()
        {
            try
            {
                var s = State();
                if (s?.Branch == null || !IsPrimary() || ReportProof == null) return false;
                var canonical = "devices/report-primary\n" + s.AccountId + "\n" + s.Branch.Id + "\n" + s.DeviceId + "\n" + s.Branch.Generation;
                var proof = ReportProof("POST", canonical);
                if (string.IsNullOrEmpty(proof)) return false;
                Client.Send("devices/report-primary", s.DeviceToken, new { Canonical = canonical, Proof = proof });
                return true;
            }
            catch { return false; }
        }

        private CloudBranch Bind(CloudReply owner, string path, object body)
        {
            Verified(owner);
            if (!string.IsNullOrEmpty(BoundAccount)) throw new InvalidOperationException("Esta base ya está vinculada a una sucursal de la nube.");
            var r = Client.Send(path, owner.Token, body);
            Save(owner.AccountId, r);
            return r.Branch;
        }

        private static CloudReply Verified(CloudReply owner)
        {
            if (owner == null || owner.State != "verified" || string.IsNullOrEmpty(owner.Token)) throw new InvalidOperationException("Verifica primero la cuenta del dueño.");
            return owner;
        }

        private static string Name(string branchName)
        {
            if (string.IsNullOrWhiteSpace(branchName)) throw new ArgumentException("Escribe el nombre de la sucursal.");
            return branchName.Trim();
        }

        private string DatabaseId()
        {
            var id = Get("nube.base-id");
            if (string.IsNullOrEmpty(id)) Set(new Dictionary<string, string> { ["nube.base-id"] = id = Guid.NewGuid().ToString("N") });
            return id;
        }

        private void Save(string account, CloudReply r)
        {
            // The device file is written first, so the database never names a primary this
            // machine cannot prove.
            var file = DeviceFile();
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllBytes(file, WireJson.Encode(new CloudReply { DeviceId = r.DeviceId, DeviceToken = r.DeviceToken }));
            Set(new Dictionary<string, string>
            {
                ["nube.cuenta-id"] = account, ["nube.negocio-id"] = r.Branch.BusinessId, ["nube.negocio"] = r.Branch.Business,
                ["nube.sucursal-id"] = r.Branch.Id, ["nube.sucursal"] = r.Branch.Name, ["nube.base-id"] = r.Branch.DatabaseId,
                ["nube.generacion"] = r.Branch.Generation.ToString(), ["nube.equipo-principal"] = r.DeviceId
            });
        }

        /// <summary>
        /// The device identity belongs to the machine: beside the data when the data is local,
        /// in the machine's own folder when it is shared.
        /// </summary>
        private string DeviceFile()
        {
            if (localData) return Path.Combine(data, "nube-equipo.json");
            string hash;
            using (var sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(data.ToLowerInvariant()))).Replace("-", "").Substring(0, 16);
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenroVo", "nube-equipo-" + hash + ".json");
        }

        private CloudReply Device()
        {
            try { var f = DeviceFile(); return File.Exists(f) ? WireJson.Decode<CloudReply>(File.ReadAllBytes(f)) : null; }
            catch (InvalidDataException) { return null; }
        }

        private static string Value(Dictionary<string, string> k, string key) => k.TryGetValue(key, out var v) ? v : null;

        private Dictionary<string, string> Keys()
        {
            using (var c = factory.CreateOpenConnection())
                return c.Query<(string Clave, string Valor)>("SELECT clave, valor FROM configuracion WHERE clave LIKE 'nube.%'").ToDictionary(x => x.Clave, x => x.Valor);
        }

        private string Get(string key)
        {
            using (var c = factory.CreateOpenConnection())
                return c.ExecuteScalar<string>("SELECT valor FROM configuracion WHERE clave = @key", new { key });
        }

        private void Set(Dictionary<string, string> values)
        {
            using (var c = factory.CreateOpenConnection())
            using (var tx = c.BeginTransaction())
            {
                foreach (var v in values)
                    c.Execute("INSERT INTO configuracion (clave, valor) VALUES (@Key, @Value) ON CONFLICT(clave) DO UPDATE SET valor = excluded.valor", new { v.Key, v.Value }, tx);
                tx.Commit();
            }
        }
    }
}
