/*
 * Finds a winget executable that actually runs and exposes its path and version string, and it
 * also holds a self-contained WebGL2 page that loads the video card and posts back its
 * measurements. Any read of Existe, Versao or Conferir goes through Caminho, which either returns
 * the cached answer or calls Procurar. Procurar walks the list from Candidatos in order and asks
 * Responde to run each one with --version. The path, the version and the probe time are static
 * state shared by all callers and are kept consistent by one lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using LibreHardwareMonitor.Hardware;

namespace MonitorPC {
    static class Winget {
        /// <summary>
        /// Conferir logs this line first, then an empty line, then ComoResolver, so the tool log
        /// reads as a message followed by instructions.
        /// </summary>
        public const string Ausente = "O Windows Package Manager (winget) não está disponível nesta máquina - nada foi instalado.";
        public const string ComoResolver =
            "O winget (Windows Package Manager) é o instalador oficial da Microsoft e é ele quem baixa os programas.\n" +
            "Como resolver nesta máquina:\n" +
            "  1. Abra a Microsoft Store e instale/atualize o \"Instalador de Aplicativo\" (App Installer); ou\n" +
            "  2. Rode a Windows Update e reinicie; ou\n" +
            "  3. Baixe o App Installer em https://aka.ms/getwinget e instale.\n" +
            "Depois disso, feche o PCVitalis pelo ícone perto do relógio, abra de novo e tente outra vez.";

        /// <summary>
        /// Guards _caminho, _versao and _quando together, so a reader never sees a path from one
        /// probe paired with a time from another.
        /// </summary>
        static readonly object _trava = new object();
        static string _caminho;
        /// <summary>
        /// Written only as the out argument of Procurar inside the lock; Versao reads it after
        /// going through Caminho, so it follows the cached path.
        /// </summary>
        static string _versao;
        /// <summary>
        /// Starting at MinValue makes the first elapsed-time check come out huge, so the first read
        /// of Caminho always probes.
        /// </summary>
        static DateTime _quando = DateTime.MinValue;

        /// <summary>
        /// O caminho do winget - e NÃO o nome fixo.
        /// CreateProcess não expande o PATH do usuário, e o winget do usuário vive em
        /// %LOCALAPPDATA%\Microsoft\WindowsApps (o alias de execução). Achando o caminho uma
        /// vez e entregando ele nas chamadas, a análise e a instalação usam o MESMO arquivo.
        /// O resultado (positivo ou negativo) fica guardado por 60s para não farejar o disco
        /// a cada carregamento da página.
        /// </summary>
        public static string Caminho {
            get {
                lock (_trava) {
                    // Fresh positive answer: reuse it without touching the disk.
                    if (_caminho != null && (DateTime.Now - _quando).TotalSeconds < 60) return _caminho;
                    // A failed probe is cached too, so a missing winget is reported as null for 60
                    // seconds. At second 61 neither test matches, and the code falls through to a
                    // new search.
                    if (_caminho == null && (DateTime.Now - _quando).TotalSeconds < 60) return null;
                    // Runs inside the lock, and each candidate may take up to 8 s in Responde. Any
                    // other thread reading Caminho meanwhile waits for the whole search.
                    _caminho = Procurar(out _versao);
                    _quando = DateTime.Now;
                    return _caminho;
                }
            }
        }

        /// <summary>
        /// Reading this can start a probe when the 60-second cache has expired.
        /// </summary>
        public static bool Existe { get { return Caminho != null; } }

        /// <summary>A versão que o winget respondeu ("v1.9.25261") - para o diagnóstico dizer com que instalador se falhou.</summary>
        public static string Versao { get { return Caminho == null ? null : _versao; } }

        /// <summary>Confere se o winget está lá; se não estiver, explica no log da ferramenta como resolver.</summary>
        public static bool Conferir() {
            // Messages go through Tarefa.Log, so they land in the log of the lane bound to the
            // calling thread, or the interactive one if none is bound.
            if (Caminho != null) return true;
            Tarefa.Log(Ausente);
            Tarefa.Log(string.Empty);
            Tarefa.Log(ComoResolver);
            return false;
        }

        static string Procurar(out string versao) {
            versao = null;
            // Order decides the winner: the first candidate that answers is kept, and the later
            // ones are never started.
            foreach (string caminho in Candidatos()) {
                string saida;
                // The version is whatever winget printed on standard output, trimmed.
                if (Responde(caminho, out saida)) { versao = saida; return caminho; }
            }
            return null;
        }

        /// <summary>
        /// Só onde o winget pode MESMO estar: o PATH do processo, o alias do usuário e as
        /// pastas Microsoft.DesktopAppInstaller_* do Store.
        /// </summary>
        static List<string> Candidatos() {
            // Entries are added without checking they exist (except the package folders); Responde
            // is the real test.
            List<string> lista = new List<string>();
            // A bare file name, resolved by process start through the process PATH and the usual
            // search locations.
            lista.Add("winget.exe");    // se o PATH do processo o tiver, ProcessStartInfo acha sozinho
            try {
                string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                if (!string.IsNullOrEmpty(local))
                    lista.Add(Path.Combine(Path.Combine(local, "Microsoft"), Path.Combine("WindowsApps", "winget.exe")));
            } catch {}
            try {
                // ProgramW6432 points at the 64-bit Program Files even when this process runs as
                // 32-bit; the literal is used only when the variable is absent.
                string program = Environment.GetEnvironmentVariable("ProgramW6432") ?? @"C:\Program Files";
                string pasta = Path.Combine(program, "WindowsApps");
                if (Directory.Exists(pasta))
                    foreach (string d in Directory.GetDirectories(pasta, "Microsoft.DesktopAppInstaller_*")) {
                        string exe = Path.Combine(d, "winget.exe");
                        if (File.Exists(exe)) lista.Add(exe);
                    }
            } catch {}    // standard user pode não ler a pasta: o alias do usuário segue válido
            return lista;
        }

        /// <summary>
        /// "winget --version" confirma que o arquivo de fato abre.
        /// O teto de 8s é para um alias preso virar "não disponível", não travar a página.
        /// </summary>
        static bool Responde(string exe, out string versao) {
            // Stays null on every failure path, so only a successful run reports a version.
            versao = null;
            try {
                ProcessStartInfo si = new ProcessStartInfo(exe, "--version");
                si.UseShellExecute = false;
                si.CreateNoWindow = true;
                si.RedirectStandardOutput = true;
                si.RedirectStandardError = true;
                using (Process p = Process.Start(si)) {
                    if (p == null) return false;
                    // Standard output is drained asynchronously before waiting, so a child that
                    // writes a lot cannot stall on a full pipe while WaitForExit is waiting for
                    // it.
                    System.Threading.Tasks.Task<string> saida = p.StandardOutput.ReadToEndAsync();
                    // After 8000 ms the process is killed and the candidate counts as not
                    // responding, so one stuck alias costs at most 8 s.
                    if (!p.WaitForExit(8000)) { try { p.Kill(); } catch {} return false; }
                    // A non-zero exit code rejects the candidate even though the file started.
                    if (p.ExitCode != 0) return false;
                    // The process has exited, so Result only waits for the remaining buffered
                    // output to be read.
                    versao = (saida.Result ?? string.Empty).Trim();
                    return true;
                }
            } catch {
                // Any start failure (missing file, access denied) simply means this candidate does
                // not answer.
                return false;
            }
        }
    }

    /// <summary>
    /// The page reads n, w and h from the query string; sizes outside 640–7680 by 360–4320 fall
    /// back to 1920x1080. After 15 s of warm-up it measures three 15 s rounds, each reported as
    /// "rodada=fps;low1%;frames", where the low comes from the 99th-percentile frame time (1000
    /// frames: sorted index 990; 20 ms there gives 50). At 3 s it fixes a batch size of
    /// round(20/median ms), clamped to 1–64; a 2 ms median gives 10, and readPixels waits once per
    /// batch. The camera depends on the frame count. The enviado flag lets only one POST of
    /// key=value lines go out, erro included.
    /// </summary>
    static class BancadaGpuPagina {
        /// <summary>
        /// Cena rodada DENTRO do navegador (WebGL2) para carregar a placa de vídeo: cada pixel faz
        /// uma marcha por campo de objetos com sombra suave e oclusão de ambiente. Depois de um
        /// aquecimento, mede três rodadas (FPS médio e 1% baixo) e envia o resultado por POST;
        /// se o driver reiniciar no meio, manda o que já foi medido com o erro.
        /// </summary>
        public const string Html = @"<!doctype html>
<html lang=""pt-BR""><head><meta charset=""utf-8"">
<title>PCVitalis - teste da placa de vídeo</title>
<style>
html,body{margin:0;height:100%;background:#0b0e14;color:#e6e9ef;font:15px/1.4 'Segoe UI',system-ui,sans-serif;overflow:hidden}
canvas{position:fixed;inset:0;width:100%;height:100%;display:block}
#faixa{position:fixed;left:0;right:0;bottom:0;padding:14px 20px;background:rgba(8,10,16,.82);display:flex;gap:18px;align-items:center}
#faixa b{color:#7cf29a}#etapa{flex:1}#fps{font-variant-numeric:tabular-nums;font-size:20px;font-weight:600}
</style></head><body>
<canvas id=""cv"" width=""2560"" height=""1440""></canvas>
<div id=""faixa""><div id=""etapa""><b>PCVitalis</b> · teste da placa de vídeo - não feche esta janela</div><div id=""fps""></div></div>
<script>
(function(){
var qs = new URLSearchParams(location.search);
var n = qs.get('n') || '';
var W = parseInt(qs.get('w'),10), H = parseInt(qs.get('h'),10);
if(!(W>=640 && W<=7680 && H>=360 && H<=4320)){ W = 1920; H = 1080; }
var AQUEC = 15000, RODADA = 15000, RODADAS = 3;
var linhas = [];
var enviado = false;
function enviar(){
  if(enviado) return; enviado = true;
  fetch('/bancada-gpu/fim?n=' + encodeURIComponent(n), {method:'POST', body: linhas.join('\n')})
    .then(function(){ setTimeout(function(){ window.close(); }, 300); })
    .catch(function(){ window.close(); });
}
function falhar(msg){ linhas.push('erro=' + msg); enviar(); }

var cv = document.getElementById('cv');
cv.width = W; cv.height = H;
var gl = cv.getContext('webgl2', {antialias:false, depth:false, stencil:false, preserveDrawingBuffer:false, powerPreference:'high-performance', desynchronized:true});
if(!gl){ falhar('WebGL2 indisponível neste navegador/driver'); return; }
var dbg = gl.getExtension('WEBGL_debug_renderer_info');
linhas.push('renderizador=' + (dbg ? gl.getParameter(dbg.UNMASKED_RENDERER_WEBGL) : gl.getParameter(gl.RENDERER)));
linhas.push('largura=' + cv.width); linhas.push('altura=' + cv.height);
cv.addEventListener('webglcontextlost', function(e){ e.preventDefault(); falhar('a placa de vídeo perdeu o contexto no meio do teste (driver reiniciou?)'); });

var vs = '#version 300 es\nin vec2 p; void main(){ gl_Position = vec4(p,0.0,1.0); }';
// cena fixa: campo de objetos por raymarching, sombra suave e oclusao
var fs = [
'#version 300 es',
'precision highp float;',
'uniform vec2 res; uniform float t; out vec4 o;',
'float sdBox(vec3 p, vec3 b){ vec3 q=abs(p)-b; return length(max(q,0.0))+min(max(q.x,max(q.y,q.z)),0.0); }',
'float mapa(vec3 p){',
'  vec3 q = p; q.xz = mod(q.xz+2.0,4.0)-2.0;',
'  float esf = length(q-vec3(0.0,1.0+0.3*sin(p.x*0.7+p.z*0.5),0.0))-0.9;',
'  float cx = sdBox(q-vec3(0.0,0.35,0.0), vec3(1.4,0.35,1.4))-0.05;',
'  float ch = p.y + 0.02*sin(p.x*3.0)*sin(p.z*3.0);',
'  return min(min(esf,cx),ch);',
'}',
'vec3 normal(vec3 p){ vec2 e=vec2(0.001,0.0); return normalize(vec3(mapa(p+e.xyy)-mapa(p-e.xyy),mapa(p+e.yxy)-mapa(p-e.yxy),mapa(p+e.yyx)-mapa(p-e.yyx))); }',
'float sombra(vec3 ro, vec3 rd){ float r=1.0, d=0.05; for(int i=0;i<48;i++){ float h=mapa(ro+rd*d); r=min(r,10.0*h/d); d+=clamp(h,0.02,0.5); if(h<0.001||d>20.0) break; } return clamp(r,0.0,1.0); }',
'float ao(vec3 p, vec3 n){ float a=0.0, s=1.0; for(int i=1;i<=6;i++){ float h=0.06*float(i); a+=(h-mapa(p+n*h))*s; s*=0.7; } return clamp(1.0-2.0*a,0.0,1.0); }',
'void main(){',
'  vec2 uv = (gl_FragCoord.xy*2.0-res)/res.y;',
'  vec3 ro = vec3(6.0*sin(t*0.1), 3.2, 6.0*cos(t*0.1));',
'  vec3 ta = vec3(0.0,0.8,0.0); vec3 f=normalize(ta-ro); vec3 r=normalize(cross(vec3(0,1,0),f)); vec3 u=cross(f,r);',
'  vec3 rd = normalize(uv.x*r+uv.y*u+1.6*f);',
'  float d=0.0; bool hit=false;',
'  for(int i=0;i<160;i++){ float h=mapa(ro+rd*d); if(h<0.0005){hit=true;break;} d+=h; if(d>60.0) break; }',
'  vec3 col = vec3(0.05,0.07,0.1)+0.1*rd.y;',
'  if(hit){ vec3 p=ro+rd*d; vec3 n=normal(p); vec3 l=normalize(vec3(0.6,0.8,0.3));',
'    float dif=max(dot(n,l),0.0)*sombra(p+n*0.01,l); float oc=ao(p,n);',
'    vec3 base = mix(vec3(0.2,0.8,0.5), vec3(0.9,0.4,0.2), 0.5+0.5*sin(p.x*0.5+p.z*0.3));',
'    col = base*(0.15*oc + 0.9*dif) + 0.25*pow(max(dot(reflect(rd,n),l),0.0),24.0);',
'    col = mix(col, vec3(0.05,0.07,0.1), 1.0-exp(-0.0015*d*d)); }',
'  o = vec4(pow(col,vec3(0.4545)),1.0);',
'}'].join('\n');

function sh(tipo, src){ var s=gl.createShader(tipo); gl.shaderSource(s,src); gl.compileShader(s);
  if(!gl.getShaderParameter(s, gl.COMPILE_STATUS)) throw new Error(gl.getShaderInfoLog(s)); return s; }
try{
  var pr = gl.createProgram();
  gl.attachShader(pr, sh(gl.VERTEX_SHADER, vs)); gl.attachShader(pr, sh(gl.FRAGMENT_SHADER, fs));
  gl.linkProgram(pr);
  if(!gl.getProgramParameter(pr, gl.LINK_STATUS)) throw new Error(gl.getProgramInfoLog(pr));
  gl.useProgram(pr);
}catch(e){ falhar('o driver não compilou a cena: ' + String(e.message||e).slice(0,160)); return; }

var buf = gl.createBuffer(); gl.bindBuffer(gl.ARRAY_BUFFER, buf);
gl.bufferData(gl.ARRAY_BUFFER, new Float32Array([-1,-1, 3,-1, -1,3]), gl.STATIC_DRAW);
var loc = gl.getAttribLocation(pr,'p'); gl.enableVertexAttribArray(loc); gl.vertexAttribPointer(loc,2,gl.FLOAT,false,0,0);
var uRes = gl.getUniformLocation(pr,'res'), uT = gl.getUniformLocation(pr,'t');
gl.uniform2f(uRes, cv.width, cv.height);
gl.viewport(0,0,cv.width,cv.height);
var px = new Uint8Array(4);

var quadro = 0, inicio = performance.now(), rodada = -1, tempos = [], faixaFps = [];
// Lote: esperar a placa a cada quadro prendia a nota no vai-e-volta navegador/driver
// (GPU em ~80%, 700 FPS iguais antes e depois). Nos 3 primeiros segundos mede com
// lote 1; depois fixa quantos quadros cabem em ~20 ms e so sincroniza no fim do lote.
var lote = 1, loteFixado = false, calib = [];
var elE = document.getElementById('etapa'), elF = document.getElementById('fps');
function fechaRodada(){
  if(tempos.length === 0){ linhas.push('rodada=0;0;0'); return; }
  var soma = 0; for(var i=0;i<tempos.length;i++) soma += tempos[i];
  var ord = tempos.slice().sort(function(a,b){return a-b;});
  var p99 = ord[Math.min(ord.length-1, Math.floor(ord.length*0.99))];
  var fps = 1000*tempos.length/soma, p1 = 1000/p99;
  linhas.push('rodada=' + fps.toFixed(2) + ';' + p1.toFixed(2) + ';' + tempos.length);
}
function passo(){
  if(enviado) return;
  var agora = performance.now(), dec = agora - inicio;
  var r = dec < AQUEC ? -1 : Math.floor((dec-AQUEC)/RODADA);
  if(r !== rodada){ if(rodada >= 0) fechaRodada(); rodada = r; tempos = []; }
  if(rodada >= RODADAS){ elE.innerHTML = '<b>PCVitalis</b> · teste concluído, enviando...'; enviar(); return; }
  if(!loteFixado && dec > 3000){
    var o = calib.slice().sort(function(a,b){return a-b;});
    var med = o.length ? o[Math.floor(o.length/2)] : 16;
    lote = Math.max(1, Math.min(64, Math.round(20/med)));
    loteFixado = true;
    linhas.push('lote=' + lote);
  }
  // desenha lotes sincronizados ate gastar ~30 ms neste ciclo
  var ciclo = performance.now();
  do {
    var t0 = performance.now();
    for(var q=0;q<lote;q++){
      gl.uniform1f(uT, quadro*0.05);          // posicao da camera depende do quadro, nao do relogio
      gl.drawArrays(gl.TRIANGLES, 0, 3);
      quadro++;
    }
    gl.readPixels(0,0,1,1,gl.RGBA,gl.UNSIGNED_BYTE,px);   // espera a placa terminar o lote
    var dt = (performance.now() - t0) / lote;             // tempo medio por quadro no lote
    if(!loteFixado) calib.push(dt);
    if(rodada >= 0) for(var r2=0;r2<lote;r2++) tempos.push(dt);
    faixaFps.push(dt); if(faixaFps.length > 60) faixaFps.shift();
  } while(performance.now() - ciclo < 30);
  var m = 0; for(var k=0;k<faixaFps.length;k++) m += faixaFps[k];
  elF.textContent = (1000*faixaFps.length/m).toFixed(0) + ' FPS';
  elE.innerHTML = '<b>PCVitalis</b> · ' + (rodada < 0 ? 'aquecendo a placa' : 'medindo - rodada ' + (rodada+1) + ' de ' + RODADAS) + ' · não feche esta janela';
  requestAnimationFrame(passo);
}
requestAnimationFrame(passo);
})();
</script></body></html>";

    }
} // namespace
