using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace RenroVo.Licensing
{
    /// <summary>
    /// Huella estable del equipo: los primeros 8 bytes de SHA-256 de los
    /// datos del sistema (MachineGuid + serie del volumen del sistema).
    ///
    /// También expone <see cref="ObtenerHashHardware"/>, una segunda huella independiente
    /// (8 bytes) basada en el hardware del equipo (UUID / serie de la placa base).
    /// </summary>
    public static class MachineFingerprint
    {
        public const int TamañoHash = 8;

        private static readonly object _candado = new object();
        // null = no disponible en este equipo; byte[] = huella en caché.
        private static byte[] _hashHardware;
        /// <summary>
        /// A separate flag lets a null result (not available) be cached too, so WMI is queried only
        /// once per process.
        /// </summary>
        private static bool _hardwareCalculado;

        /// <summary>
        /// Huella HARDWARE (8 bytes) basada en el UUID del equipo o la serie de la placa base.
        /// Devuelve null si no se puede determinar en este equipo. El resultado se guarda en caché.
        /// </summary>
        public static byte[] ObtenerHashHardware()
        {
            lock (_candado)
            {
                if (!_hardwareCalculado)
                {
                    // The flag is set before the lookup, so a lookup that finds nothing is never
                    // retried.
                    _hardwareCalculado = true;
                    string raw = ConstruirIdentidadHardware();
                    _hashHardware = string.IsNullOrEmpty(raw) ? null : Resumir(raw);
                }
                // The returned value is a copy, so callers cannot change the cached bytes.
                return _hashHardware == null ? null : (byte[])_hashHardware.Clone();
            }
        }

        // SHA-256 truncado a 8 bytes de la identidad del equipo.
        public static byte[] ObtenerHash()
        {
            // This value is not cached. The registry and volume are read on every call, and the
            // call throws InvalidOperationException if no identity can be built.
            return Resumir(ConstruirIdentidad());
        }

        /// <summary>
        /// Código que el cliente copia a mano para pedir su llave: la huella principal
        /// y, si se puede determinar, la huella de hardware, en Base32 agrupado de 4.
        /// </summary>
        public static string ObtenerCodigo()
        {
            byte[] marca1 = ObtenerHash();
            byte[] marca2 = ObtenerHashHardware();
            // 8 bytes give 13 characters, shown as 4 groups. 16 bytes give 26 characters, shown as
            // 7 groups.
            if (marca2 == null)
                return Base32.Agrupar(Base32.Encode(marca1), 4);
            byte[] junta = new byte[marca1.Length + marca2.Length];
            Buffer.BlockCopy(marca1, 0, junta, 0, marca1.Length);
            Buffer.BlockCopy(marca2, 0, junta, marca1.Length, marca2.Length);
            return Base32.Agrupar(Base32.Encode(junta), 4);
        }

        private static byte[] Resumir(string crudo)
        {
            using (var sha = SHA256.Create())
            {
                // The hash covers the UTF-8 bytes of the whole identity string. Changing the
                // prefix, separators or placeholder texts changes every machine's hash.
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(crudo));
                var corto = new byte[TamañoHash];
                Array.Copy(hash, corto, TamañoHash);
                return corto;
            }
        }

        private static string ConstruirIdentidad()
        {
            string guid = LeerMachineGuid();
            string serie = LeerSerieVolumenSistema();

            var sb = new StringBuilder();
            sb.Append("MTPOS|");
            // The placeholders keep the string well-formed when only one source is missing.
            sb.Append(guid ?? "no-machine-guid");
            sb.Append('|');
            sb.Append(serie ?? "no-vol-serial");

            // Si faltan ambas cosas, se añade una identidad alternativa.
            if (guid == null && serie == null)
            {
                // The alternate identity is added only when both sources are missing. It includes
                // MAC addresses, so it depends on the network adapters present.
                string alterna = LeerIdentidadAlterna();
                if (string.IsNullOrWhiteSpace(alterna))
                    throw new InvalidOperationException("No se pudo obtener una identidad estable de este equipo.");
                sb.Append('|').Append(alterna);
            }

            return sb.ToString();
        }

        // ── huella HARDWARE (v2) — 8 bytes aparte ────────────────────────────
        // Valores de relleno que los fabricantes dejan en lugar de un identificador real.
        private static readonly string[] RellenosConocidos = new[]
        {
            "to be filled by o.e.m.", "to be filled by oem", "default string", "none", "n/a",
            "system serial number", "chassis serial number", "base board serial number",
            "not specified", "not applicable", "unknown", "invalid", "filled by oem",
            "00000000-0000-0000-0000-000000000000", "ffffffff-ffff-ffff-ffff-ffffffffffff"
        };

        private static string ConstruirIdentidadHardware()
        {
            // 1) UUID del equipo.
            string uuid = ConsultarWmi("Win32_ComputerSystemProduct", "UUID");
            // The UUID is lower-cased so that case differences do not change the hash. The u= and
            // p= prefixes keep a UUID and a serial with the same text from hashing alike.
            if (EsIdentificadorUtil(uuid)) return "MTPOS-HW|u=" + uuid.Trim().ToLowerInvariant();

            // 2) Serie de placa base.
            string seriePlaca = ConsultarWmi("Win32_BaseBoard", "SerialNumber");
            // The board serial keeps its original case.
            if (EsIdentificadorUtil(seriePlaca)) return "MTPOS-HW|p=" + seriePlaca.Trim();

            return null;
        }

        private static bool EsIdentificadorUtil(string valor)
        {
            if (string.IsNullOrWhiteSpace(valor)) return false;
            string t = valor.Trim().ToLowerInvariant();
            // Values shorter than 6 characters after trimming count as unusable.
            if (t.Length < 6) return false;
            foreach (string relleno in RellenosConocidos)
            {
                // The list is compared after trimming and lower-casing, so its entries must be
                // lower case.
                if (t == relleno) return false;
            }
            // Descartar valores genéricos tipo "000000000000".
            string sin = t.Replace("-", "");
            if (sin.Length == 0) return false;
            bool todosIguales = true;
            for (int i = 1; i < sin.Length; i++)
                if (sin[i] != sin[0]) { todosIguales = false; break; }
            // Values such as "00000000" or "FFFF-FFFF" reduce to one repeated character and are
            // rejected.
            return !todosIguales;
        }

        private static string ConsultarWmi(string clase, string propiedad)
        {
            try
            {
                // The query text is built only from the constant class and property names passed
                // by this class.
                using (var searcher = new System.Management.ManagementObjectSearcher("SELECT " + propiedad + " FROM " + clase))
                using (var resultados = searcher.Get())
                {
                    foreach (System.Management.ManagementBaseObject obj in resultados)
                    {
                        // Each result is disposed. The first non-blank value wins.
                        using (obj)
                        {
                            object valor = obj[propiedad];
                            if (valor != null && !string.IsNullOrWhiteSpace(valor.ToString()))
                                return valor.ToString();
                        }
                    }
                }
            }
            catch { }
            // Any WMI failure returns the same null as a missing value.
            return null;
        }
        // ── fin huella HARDWARE ──────────────────────────────────────────────

        private static string LeerMachineGuid()
        {
            try
            {
                // Registry64 makes a 32-bit process read the same MachineGuid as a 64-bit one.
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    object valor = key?.GetValue("MachineGuid");
                    return valor == null ? null : valor.ToString();
                }
            }
            catch { return null; }
        }

        [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "GetVolumeInformation", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        private static extern bool GetVolumeInformation(
            string rootPathName,
            StringBuilder volumeNameBuffer, int volumeNameSize,
            out uint volumeSerialNumber,
            out uint maximumComponentLength,
            out uint fileSystemFlags,
            StringBuilder fileSystemNameBuffer, int fileSystemNameSize);

        /// <summary>
        /// Número de serie del volumen del sistema, en hexadecimal de 8 dígitos.
        /// </summary>
        private static string LeerSerieVolumenSistema()
        {
            try
            {
                string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                // This takes the root of the Windows folder, for example "C:\", and falls back to
                // C:\ if the folder path is empty.
                string raiz = string.IsNullOrEmpty(windows) ? @"C:\" : System.IO.Path.GetPathRoot(windows);
                uint serie, componenteMax, flags;
                var volumen = new StringBuilder(261);
                var sistemaArchivos = new StringBuilder(261);
                bool exito = GetVolumeInformation(raiz, volumen, volumen.Capacity,
                    out serie, out componenteMax, out flags, sistemaArchivos, sistemaArchivos.Capacity);
                if (!exito) return null;
                // X8 pads to a fixed width: serial 0x00AB12CD becomes "00AB12CD".
                return serie.ToString("X8");
            }
            catch { return null; }
        }

        /// <summary>
        /// Nombre del equipo más las direcciones MAC de las interfaces que no son
        /// loopback ni túnel, sin repetir y ordenadas.
        /// </summary>
        private static string LeerIdentidadAlterna()
        {
            try
            {
                string machine = (Environment.MachineName ?? "").Trim();
                string[] mac = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(x =>
                    {
                        NetworkInterfaceType t = x.NetworkInterfaceType;
                        // Loopback and tunnel interfaces are skipped. The later dedupe and sort
                        // make the string independent of enumeration order.
                        return t != NetworkInterfaceType.Loopback && t != NetworkInterfaceType.Tunnel;
                    })
                    .Select(x => x.GetPhysicalAddress() == null ? null : x.GetPhysicalAddress().ToString())
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                    .ToArray();

                // This returns null only when both parts are empty. A name without MACs yields
                // "NAME|".
                if (machine.Length == 0 && mac.Length == 0) return null;
                return machine + "|" + string.Join(",", mac);
            }
            catch { return null; }
        }
    }
}
