using System;
using System.Runtime.InteropServices;
using System.Text;

namespace FileExplorerDesktop {

// Protección de las credenciales guardadas en login.json con la protección de
// datos de Windows (DPAPI). El secreto queda cifrado con una clave derivada de
// la cuenta de usuario del sistema: puede leerlo quien ejecute la aplicación,
// pero no lo ve nadie que mire el archivo copiándolo a otro usuario, a un
// copia de seguridad o a otro equipo.
//
// El valor guardado en el archivo lleva el prefijo "dpapi:". La ausencia del
// prefijo significa que el valor sigue en claro: así se lee el login.json que
// escribían las versiones anteriores y, si un equipo dejara de poder abrir un
// valor (p. ej. porque el perfil de usuario cambió), se conservaría el recurso
// de pedirlo de nuevo en vez de dejar la aplicación sin acceso.
//
// Dos decisiones deliberadas de los parámetros de llamada:
//  - CRYPTPROTECT_UI_FORBIDDEN impide que DPAPI lance su solicitud propia;
//  - no se pasa CRYPTPROTECT_LOCAL_MACHINE, luego solo el mismo usuario de
//    Windows puede descifrar: cualquier otra cuenta recibirá false.
public static class Dpapi {

    public const string Prefijo = "dpapi:";

    // Entropía fija: no protege de un proceso del propio usuario (ése ya tiene
    // acceso a DPAPI sin más), pero hace que el valor no sirva para abrir con
    // CryptUnprotectData un secreto distinto que se hubiera cifrado en el mismo
    // equipo con parámetros por defecto.
    static readonly byte[] Entropia = Encoding.UTF8.GetBytes("galroro-client");

    const int CRYPTPROTECT_UI_FORBIDDEN = 0x1;

    // ---------------------------------------------------------------- P/Invoke

    struct DATA_BLOB { public int cbData; public IntPtr pbData; }

    [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool CryptProtectData(ref DATA_BLOB pDataIn,
        string szDataDescr, ref DATA_BLOB pOptionalEntropy,
        IntPtr pvReserved, IntPtr pPromptStruct, int dwFlags,
        out DATA_BLOB pDataOut);

    [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool CryptUnprotectData(ref DATA_BLOB pDataIn,
        IntPtr ppszDataDescr, ref DATA_BLOB pOptionalEntropy,
        IntPtr pvReserved, IntPtr pPromptStruct, int dwFlags,
        out DATA_BLOB pDataOut);

    [DllImport("kernel32.dll")]
    static extern IntPtr LocalFree(IntPtr hMem);

    // ------------------------------------------------------------------- API

    // true si el valor lleva el envoltorio de esta clase.
    public static bool EstaProtegido(string guardado)
        => guardado != null && guardado.StartsWith(Prefijo, StringComparison.Ordinal);

    // Devuelve el blob protegido en Base64 con el prefijo. En cualquier fallo
    // (o fuera de Windows) devuelve el valor tal cual, de forma que guardar las
    // credenciales no se rompa por no poder cifrarlas.
    public static string Proteger(string claro) {
        // Null and empty are returned unprefixed, so Abrir gives them back unchanged.
        if (string.IsNullOrEmpty(claro)) return claro;
        if (!OperatingSystem.IsWindows()) return claro;

        var cifrado = Llamar(Encoding.UTF8.GetBytes(claro), proteger: true);
        // Base64 takes 4 characters per 3 bytes. For example, a 200-byte blob is stored as 6 + 268
        // = 274 characters.
        return cifrado == null ? claro : Prefijo + Convert.ToBase64String(cifrado);
    }

    // Quita el prefijo y descifra. Si el valor no está protegido lo devuelve tal
    // cual; nunca lanza excepciones.
    public static string Abrir(string guardado) {
        if (guardado == null)        return null;
        if (!EstaProtegido(guardado)) return guardado;
        // A protected value that cannot be opened yields null and never the prefixed text, so the
        // Base64 string is never used as the credential.
        if (!OperatingSystem.IsWindows()) return null;

        byte[] cifrado;
        try {
            // The 6-character prefix is cut off before decoding.
            cifrado = Convert.FromBase64String(guardado.Substring(Prefijo.Length));
        } catch (FormatException) {
            return null; // dato corrupto
        }

        var descifrado = Llamar(cifrado, proteger: false);
        return descifrado == null ? null : Encoding.UTF8.GetString(descifrado);
    }

    // Cifra o descifra con DPAPI. Devuelve null ante cualquier error.
    static byte[] Llamar(byte[] entrada, bool proteger) {
        IntPtr pEntrada = IntPtr.Zero;
        IntPtr pEntropia = IntPtr.Zero;
        // This starts zeroed so the finally block frees nothing when an exception is thrown before
        // the DPAPI call.
        DATA_BLOB salida = default;

        try {
            // At least one byte is allocated so the input pointer is never zero, even for an empty
            // Base64 payload after a bare prefix. cbData still carries the real length, zero in
            // that case.
            pEntrada = Marshal.AllocHGlobal(Math.Max(entrada.Length, 1));
            Marshal.Copy(entrada, 0, pEntrada, entrada.Length);

            pEntropia = Marshal.AllocHGlobal(Entropia.Length);
            Marshal.Copy(Entropia, 0, pEntropia, Entropia.Length);

            var blobIn      = new DATA_BLOB { cbData = entrada.Length, pbData = pEntrada };
            var blobEntropia = new DATA_BLOB { cbData = Entropia.Length, pbData = pEntropia };

            bool ok = proteger
                ? CryptProtectData(ref blobIn, "galroro", ref blobEntropia,
                                   IntPtr.Zero, IntPtr.Zero,
                                   CRYPTPROTECT_UI_FORBIDDEN, out salida)
                : CryptUnprotectData(ref blobIn, IntPtr.Zero, ref blobEntropia,
                                     IntPtr.Zero, IntPtr.Zero,
                                     CRYPTPROTECT_UI_FORBIDDEN, out salida);

            // A failed call can leave pbData unset, so the pointer is checked as well as the
            // return value.
            if (!ok || salida.pbData == IntPtr.Zero) return null;

            var resultado = new byte[salida.cbData];
            Marshal.Copy(salida.pbData, resultado, 0, salida.cbData);
            return resultado;
        }
        catch {
            return null;
        }
        finally {
            if (pEntrada  != IntPtr.Zero) Marshal.FreeHGlobal(pEntrada);
            if (pEntropia != IntPtr.Zero) Marshal.FreeHGlobal(pEntropia);
            // DPAPI allocates the output buffer itself, so it is released with LocalFree and not
            // FreeHGlobal. This runs after the copy, so only the managed array remains.
            if (salida.pbData != IntPtr.Zero) LocalFree(salida.pbData);
        }
    }
}
}
