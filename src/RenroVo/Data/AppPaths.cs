using System;
using System.IO;
using System.Reflection;

namespace RenroVo.Data
{
    // Resuelve las carpetas de la aplicación.
    //
    // Dos modos de operación:
    //   1) Portable: si junto al .exe existe el archivo "portable.flag", los datos
    //      se guardan en una carpeta "datos" al lado del programa. Ejemplo:
    //          Escritorio\RenroVo\RenroVo.exe
    //          Escritorio\RenroVo\datos\
    //   2) Instalación clásica: los datos se guardan en
    //      C:\ProgramData\RenroVo\datos\
    // Es decir, el bin\Debug NO participa: todas las rutas se deducen del
    // AppDirectory (la carpeta real del ejecutable).
    public static class AppPaths
    {
        /// <summary>
        /// Caches the resolved data folder for the whole process. The portable or installed mode is
        /// decided once, so adding or removing portable.flag later has no effect until the program
        /// restarts.
        /// </summary>
        private static string _dataDir;

        // Carpeta donde vive el ejecutable (en ejecución real, no bin\Debug).
        public static string AppDirectory
        {
            get
            {
                // GetEntryAssembly can be null, for example when the code is hosted by a test
                // runner. In that case the location of this library is used instead.
                return Path.GetDirectoryName(
                    Assembly.GetEntryAssembly() != null
                        ? Assembly.GetEntryAssembly().Location
                        : Assembly.GetExecutingAssembly().Location);
            }
        }

        // True si existe el marcador portable.flag junto al .exe.
        public static bool EsPortable
        {
            get
            {
                // AppDirectory can be null. "." then checks the working directory rather than
                // failing inside Path.Combine.
                return File.Exists(Path.Combine(AppDirectory ?? ".", "portable.flag"));
            }
        }

        public static string DataDirectory
        {
            get
            {
                // After the first call the same path is returned, even if the folder is deleted
                // meanwhile.
                if (_dataDir != null) return _dataDir;

                if (EsPortable)
                {
                    _dataDir = Path.Combine(AppDirectory, "datos");
                }
                else
                {
                    _dataDir = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                        "RenroVo", "datos");
                }

                // Created on first resolution so every later caller can write straight away.
                // CreateDirectory does nothing if the folder already exists.
                Directory.CreateDirectory(_dataDir);
                return _dataDir;
            }
        }

        public static string DatabasePath
        {
            get { return Path.Combine(DataDirectory, "renrovo.db"); }
        }

        // Comprueba que Windows permita CREAR, CAMBIAR y BORRAR archivos en la
        // carpeta de datos.
        public static void AsegurarUbicacionEscribible()
        {
            AsegurarUbicacionEscribible(DataDirectory);
        }

        /// <summary>
        /// Also accepts folders other than DataDirectory. A blank argument throws
        /// ArgumentException, which the catch below does not rewrap.
        /// </summary>
        public static void AsegurarUbicacionEscribible(string directorio)
        {
            if (string.IsNullOrWhiteSpace(directorio))
                throw new ArgumentException("La carpeta de datos no es válida.", "directorio");

            try
            {
                Directory.CreateDirectory(directorio);
                // Un archivo respaldado puede seguir marcado como solo lectura.
                // SQLite no podría cambiarlo; quitar ese atributo repara el acceso.
                QuitarSoloLectura(Path.Combine(directorio, "renrovo.db"));
                // In SQLite WAL mode the -wal and -shm companions must be writable too, or writes
                // fail even when the .db file is writable.
                QuitarSoloLectura(Path.Combine(directorio, "renrovo.db-wal"));
                QuitarSoloLectura(Path.Combine(directorio, "renrovo.db-shm"));

                // Prueba real de escritura: crear un archivo, escribir texto y
                // borrarlo, sin tocar la base de datos.
                string prueba = Path.Combine(
                    directorio,
                    ".prueba-escritura-" + Guid.NewGuid().ToString("N") + ".tmp");
                // The GUID in the name keeps two running instances, or a leftover from an
                // interrupted run, from colliding.
                try
                {
                    File.WriteAllText(prueba, "Mi Carnicería");
                    File.Delete(prueba);
                }
                finally
                {
                    // Reached only if the write or the delete left the file behind. Errors here
                    // are swallowed so the original exception is the one that propagates.
                    if (File.Exists(prueba))
                    {
                        try { File.SetAttributes(prueba, FileAttributes.Normal); } catch { }
                        try { File.Delete(prueba); } catch { }
                    }
                }
            }
            catch (Exception exc) when (exc is UnauthorizedAccessException || exc is IOException)
            {
                // Only access and I/O errors become this message. The original exception is kept
                // as InnerException.
                throw new IOException(
                    "Windows no permite modificar la carpeta de datos:\n" +
                    directorio + "\n\n" +
                    "Instale la actualización para reparar los permisos. Si usa la versión " +
                    "portable, descomprímala en Documentos o en el Escritorio; no la ejecute " +
                    "desde el archivo ZIP ni desde Archivos de programa.", exc);
            }
        }

        private static void QuitarSoloLectura(string ruta)
        {
            if (!File.Exists(ruta)) return;

            FileAttributes a = File.GetAttributes(ruta);
            // Clears only the ReadOnly bit and keeps every other attribute.
            if ((a & FileAttributes.ReadOnly) != 0)
                File.SetAttributes(ruta, a & ~FileAttributes.ReadOnly);
        }

        /// <summary>
        /// This getter and the two below create their folder on every access, so callers never need
        /// to check that it exists.
        /// </summary>
        public static string DefaultBackupsDirectory
        {
            get
            {
                string dir = Path.Combine(DataDirectory, "respaldos");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        // Carpeta del logotipo. Se guarda APARTE de la base de datos.
        public static string LogosDirectory
        {
            get
            {
                string dir = Path.Combine(DataDirectory, "logos");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        // Carpeta de las imágenes de artículo; igual que el logotipo, viven
        // APARTE de la base de datos.
        public static string ImagenesDirectory
        {
            get
            {
                string dir = Path.Combine(DataDirectory, "imagenes");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }
    }
}
