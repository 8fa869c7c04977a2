using System.Collections.Generic;
using Comum;
using MonitorPC;
using Xunit;

namespace PCVitalis.Tests
{
    public class ComumTestes
    {
        [Fact]
        public void Jw_escapa_aspas_barras_controles_e_nulo()
        {
            string j = Jw.Obj(Jw.PS("a", "x\"y\\z\n\t\u0001"), Jw.PS("b", null), Jw.PN("n", 1.5), Jw.PN("m", null), Jw.PB("c", true));
            Assert.Equal("{\"a\":\"x\\\"y\\\\z\\n\\t\\u0001\",\"b\":null,\"n\":1.5,\"m\":null,\"c\":true}", j);
            Assert.Equal("x\"y\\z\n\t\u0001", Js.S(Js.Parse(j), "a"));
        }

        [Fact]
        public void Js_le_objeto_aninhado_como_os_chamadores()
        {
            object o = Js.Parse(Jw.Obj(Jw.P("cfg", Jw.Obj(Jw.PS("servidor", "127.0.0.1:9"), Jw.PB("ativo", true))),
                Jw.P("lista", Jw.Arr(new[] { Jw.Str("a"), Jw.Str("b") })), Jw.PN("porta", 8899)));
            object cfg = ((IDictionary<string, object>)o)["cfg"];
            Assert.Equal("127.0.0.1:9", Js.S(cfg, "servidor"));
            Assert.True(Js.B(cfg, "ativo"));
            Assert.False(Js.B(cfg, "falta"));
            Assert.Null(Js.S(cfg, "falta"));
            Assert.Equal("8899", Js.S(o, "porta"));
            Assert.Equal(2, ((object[])((IDictionary<string, object>)o)["lista"]).Length);
        }

        [Fact]
        public void Wmi_entrega_os_bytes_SMART_do_stand_in_ao_Smart_Ler()
        {
            Ambiente.Preparar();
            SmartDisco s = Smart.Ler()[0];
            Assert.Equal(2, s.Realocados);
            Assert.Equal(1, s.Pendentes);
            Assert.Equal(0, s.Incorrigiveis);
            Assert.Equal(12345, s.HorasLigado);
            Assert.True(s.Ruim);
        }
    }
}
