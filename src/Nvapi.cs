using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace MonitorPC {
    // "Porta direta" ao driver da NVIDIA: o nvapi*.dll acompanha o driver que a placa ja usa
    // (nao e plugin nem SDK), e expoe as mesmas configuracoes que o "Painel de Controle NVIDIA"
    // mostra. As constantes abaixo sao os identificadores internos das funcoes da API.
    internal static class Nvapi {
        /// <summary>
        /// Every delegate returns the raw NvAPI status; the code treats 0 as success and any other
        /// value as a failure code for the log.
        /// </summary>
        private delegate IntPtr QueryInterfaceDel(uint id);
        private delegate int SemArgDel();
        private delegate int SessaoDel(ref IntPtr sessao);
        private delegate int SessaoSoDel(IntPtr sessao);
        private delegate int PerfilDel(IntPtr sessao, ref IntPtr perfil);
        private delegate int SetSettingDel(IntPtr sessao, IntPtr perfil, ref NVDRS_SETTING cfg);
        private delegate int GetSettingDel(IntPtr sessao, IntPtr perfil, uint id, ref NVDRS_SETTING cfg);
        private delegate int DelSettingDel(IntPtr sessao, IntPtr perfil, uint id);

        // Estrutura oficial da API (NVDRS_SETTING_V1): versao 1
        [StructLayout(LayoutKind.Sequential, Pack = 8, CharSet = CharSet.Unicode)]
        private struct NVDRS_SETTING {
            public uint version;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 2048)] public string settingName;
            public uint settingId;
            public uint settingType;
            public uint settingLocation;
            public uint isCurrentPredefined;
            public uint isPredefinedValid;
            public NVDRS_SETTING_UNION predefinedValue;
            public NVDRS_SETTING_UNION currentValue;
        }
        /// <summary>
        /// Each union is marshaled as exactly 4100 bytes. Only the first 4 bytes are used here, as
        /// a little-endian DWORD.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8, Size = 0x1004)]
        private struct NVDRS_SETTING_UNION {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4100)] public byte[] rawData;
        }

        private static QueryInterfaceDel _qi;
        private static SemArgDel _init;
        private static SessaoDel _criarSessao;
        private static SessaoSoDel _destruirSessao;
        private static SessaoSoDel _carregar;
        private static SessaoSoDel _salvar;
        private static PerfilDel _perfilBase;
        private static PerfilDel _perfilGlobal;
        private static SetSettingDel _set;
        private static GetSettingDel _get;
        private static DelSettingDel _apagar;
        /// <summary>
        /// _tentou makes Pronto() try loading only once per process, so a failed load stays failed
        /// until restart.
        /// </summary>
        private static bool _tentou, _pronto;
        // Marca do thread: so a gravacao (Definir/Restaurar) salva as configuracoes no driver;
        // leituras nao salvam nada.
        [ThreadStatic] private static bool _gravar;
        // Ultimo erro da API neste thread (texto para o log)
        [ThreadStatic] public static string UltimoErro;

        [DllImport("kernel32.dll", CharSet = CharSet.Ansi)] private static extern IntPtr LoadLibrary(string nome);
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi)] private static extern IntPtr GetProcAddress(IntPtr modulo, string funcao);

        /// <summary>
        /// Looks up a function by its interface id and falls back to the second id when the first
        /// is not exported. Returns null when neither is exported, so callers must null-check.
        /// </summary>
        private static T Fn<T>(uint id, uint alternativo) where T : class {
            IntPtr p = _qi(id);
            if (p == IntPtr.Zero && alternativo != 0) p = _qi(alternativo);
            return p == IntPtr.Zero ? null : Marshal.GetDelegateForFunctionPointer(p, typeof(T)) as T;
        }

        /// <summary>
        /// Synchronized means only one thread ever runs the load; the others wait and then read the
        /// cached result.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static bool Pronto() {
            if (_tentou) return _pronto;
            _tentou = true;
            try {
                // The DLL must match the process bitness, hence the pointer-size check.
                IntPtr modulo = LoadLibrary(IntPtr.Size == 8 ? "nvapi64.dll" : "nvapi.dll");
                if (modulo == IntPtr.Zero) return false;
                IntPtr qi = GetProcAddress(modulo, "nvapi_QueryInterface");
                if (qi == IntPtr.Zero) return false;
                _qi = (QueryInterfaceDel)Marshal.GetDelegateForFunctionPointer(qi, typeof(QueryInterfaceDel));
                _init = Fn<SemArgDel>(0x0150E828, 0);
                _criarSessao = Fn<SessaoDel>(0x0694D52E, 0);
                _destruirSessao = Fn<SessaoSoDel>(0xDAD9CFF8, 0);
                _carregar = Fn<SessaoSoDel>(0x375DBD6B, 0);
                _salvar = Fn<SessaoSoDel>(0xFCBC7E14, 0);
                _perfilBase = Fn<PerfilDel>(0xDA8466A0, 0);
                _perfilGlobal = Fn<PerfilDel>(0x617BFF9F, 0);
                _set = Fn<SetSettingDel>(0x577DD202, 0x8A2CF5F5);
                _get = Fn<GetSettingDel>(0x73BF8338, 0xEA99498D);
                _apagar = Fn<DelSettingDel>(0xE4A26362, 0xD20D29DF);
                // Only these four functions are required. The others may stay null and are checked
                // where they are used.
                if (_init == null || _criarSessao == null || _set == null || _salvar == null) return false;
                _pronto = _init() == 0;
            } catch { _pronto = false; }
            return _pronto;
        }

        /// <summary>
        /// Version 1 goes in the high word and the struct size in the low 16 bits: 0x10000 | 12320
        /// (0x3020) = 0x13020.
        /// </summary>
        private static uint Versao() { return 0x10000u | (uint)Marshal.SizeOf(typeof(NVDRS_SETTING)); }

        // Sessao + perfis global e base
        private static bool ComPerfilBase(Func<IntPtr, IntPtr, bool> trabalho) {
            return ComPerfis(trabalho, true);
        }
        // Carrega as configuracoes uma vez so, abre os perfis global e base e executa o trabalho no
        // global e, com "todos", tambem na base. Sem o global, o trabalho vai para a base. Na gravacao,
        // com tudo certo, salva as configuracoes.
        private static bool ComPerfis(Func<IntPtr, IntPtr, bool> trabalho, bool todos) {
            // UltimoErro is cleared on every call, so after a success it stays empty.
            IntPtr sessao = IntPtr.Zero; UltimoErro = "";
            try {
                int h;
                if ((h = _criarSessao(ref sessao)) != 0 || sessao == IntPtr.Zero) { UltimoErro = "CreateSession=" + h; return false; }
                if ((h = _carregar(sessao)) != 0) { UltimoErro = "LoadSettings=" + h; return false; }  // sem isso o perfil pode sair vazio
                IntPtr glob = IntPtr.Zero, sup = IntPtr.Zero;
                // The global profile is optional; a failed lookup is treated the same as not
                // having the function.
                if (_perfilGlobal != null) { if (_perfilGlobal(sessao, ref glob) != 0) glob = IntPtr.Zero; }
                if ((h = _perfilBase(sessao, ref sup)) != 0) sup = IntPtr.Zero;
                if (glob == IntPtr.Zero && sup == IntPtr.Zero) { UltimoErro = "GetBaseProfile=" + h; return false; }
                bool ok = true;
                if (glob != IntPtr.Zero) ok = trabalho(sessao, glob);
                // The base profile is skipped when it is the same handle as the global one, so the
                // work never runs twice on one profile.
                if (ok && todos && sup != IntPtr.Zero && sup != glob) ok = trabalho(sessao, sup);
                else if (glob == IntPtr.Zero) ok = trabalho(sessao, sup);
                // SaveSettings runs only when every step succeeded and this thread is writing; on
                // any failure the session is closed without saving.
                if (ok && _gravar) { if ((h = _salvar(sessao)) != 0) { UltimoErro = "SaveSettings=" + h; return false; } }
                return ok;
            } catch (Exception e) { UltimoErro = e.Message; return false; }
            finally { try { if (sessao != IntPtr.Zero && _destruirSessao != null) _destruirSessao(sessao); } catch {} }
        }

        // Grava um DWORD em uma configuracao dos perfis. Guarda o valor anterior (para desfazer) e se havia algo.
        public static bool Definir(uint id, uint valor, out uint anterior, out bool tinha) {
            uint ant = 0; bool tin = false;
            bool jaLeu = false;
            // Makes ComPerfis save. It is reset right after, because the flag is per thread and
            // reads must never save.
            _gravar = true;
            bool ok = ComPerfilBase(delegate(IntPtr s, IntPtr p) {
                // A primeira leitura traz se o valor era predefinido e o valor anterior
                if (_get != null) {
                    NVDRS_SETTING ler = new NVDRS_SETTING(); ler.version = Versao(); ler.settingName = "";
                    ler.predefinedValue.rawData = new byte[4100]; ler.currentValue.rawData = new byte[4100];
                    // jaLeu keeps the global profile's reading; the later read of the base profile
                    // does not overwrite it.
                    if (_get(s, p, id, ref ler) == 0 && !jaLeu) {
                        // "tinha" is true only when the driver held a value that differs from the
                        // predefined one.
                        tin = ler.isCurrentPredefined == 0;
                        ant = BitConverter.ToUInt32(ler.currentValue.rawData, 0);
                        jaLeu = true;
                    }
                }
                NVDRS_SETTING cfg = new NVDRS_SETTING();
                cfg.version = Versao(); cfg.settingName = ""; cfg.settingId = id;
                cfg.settingType = 0; cfg.settingLocation = 0;
                cfg.isCurrentPredefined = 0; cfg.isPredefinedValid = 0;
                cfg.predefinedValue.rawData = new byte[4100]; cfg.currentValue.rawData = new byte[4100];
                // The value goes into the first 4 bytes of currentValue; the rest of the buffer
                // stays zero.
                Buffer.BlockCopy(BitConverter.GetBytes(valor), 0, cfg.currentValue.rawData, 0, 4);
                int r = _set(s, p, ref cfg);
                if (r != 0) UltimoErro = "SetSetting=" + r;
                return r == 0;
            });
            _gravar = false;
            anterior = ant; tinha = tin;
            return ok;
        }

        // Le so (nao grava nada): le do perfil global quando o driver o expoe, senao da base.
        public static bool Ler(uint id, out uint valor) {
            uint v = 0;
            bool ok = Pronto() && _get != null && ComPerfis(delegate(IntPtr s, IntPtr p) {
                NVDRS_SETTING cfg = new NVDRS_SETTING();
                cfg.version = Versao(); cfg.settingName = "";
                cfg.predefinedValue.rawData = new byte[4100]; cfg.currentValue.rawData = new byte[4100];
                if (_get(s, p, id, ref cfg) != 0) return false;
                v = BitConverter.ToUInt32(cfg.currentValue.rawData, 0);
                return true;
            }, false);
            valor = v;
            return ok;
        }

        /// <summary>
        /// Undo: with a previous user value, write it back; without one, delete the setting so the
        /// driver's predefined value applies again.
        /// </summary>
        public static bool Restaurar(uint id, bool tinha, uint anterior) {
            if (tinha) { uint a; bool t; return Definir(id, anterior, out a, out t); } // volta ao que era
            // try/finally makes sure the write flag is cleared even when deleting throws.
            _gravar = true;
            try {
                return ComPerfilBase(delegate(IntPtr s, IntPtr p) {
                    if (_apagar == null) return false;
                    int r = _apagar(s, p, id);
                    // Sucesso = desapareceu ou ja nao existia (-160 = NVAPI_SETTING_NOT_FOUND)
                    return r == 0 || r == -160;
                });
            } finally { _gravar = false; }
        }
    }
}
