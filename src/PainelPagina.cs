namespace MonitorPC {
    static class PainelPagina {
        /// <summary>
        /// Painel local servido em GET / pelo servidor HTTP do programa: uma seção por ferramenta,
        /// botões que chamam as rotas /api/... com fetch e mostram a resposta como JSON num &lt;pre&gt;.
        /// A seção do Raio-X da memória (Modo Gamer) tem id=raiox - o programa reabre o painel em /#raiox.
        /// </summary>
        public const string Html = @"<!doctype html>
<html lang=""pt-BR""><head><meta charset=""utf-8"">
<title>PCVitalis Remoto - painel</title>
<style>
html,body{margin:0;background:#0b0e14;color:#e6e9ef;font:15px/1.4 'Segoe UI',system-ui,sans-serif}
main{max-width:960px;margin:0 auto;padding:16px 20px}
h1{font-size:22px;margin:8px 0 16px}h1 b{color:#7cf29a}
section{background:#121722;border:1px solid #222a38;border-radius:8px;padding:12px 16px;margin:0 0 14px}
h2{font-size:17px;margin:0 0 10px;color:#7cf29a}
.linha{display:flex;flex-wrap:wrap;gap:8px;align-items:center;margin:0 0 8px}
button,input,select{font:inherit;color:#e6e9ef;background:#1b2230;border:1px solid #2e3850;border-radius:5px;padding:5px 10px}
button{cursor:pointer}button:hover{border-color:#7cf29a}
input[type=checkbox]{padding:0}
pre{background:#080a10;border:1px solid #222a38;border-radius:5px;padding:8px;margin:0;max-height:320px;overflow:auto;white-space:pre-wrap;word-break:break-word;font:13px/1.35 Consolas,monospace}
</style></head><body><main>
<h1><b>PCVitalis</b> Remoto - painel</h1>

<section id=""estado""><h2>Estado</h2>
<div class=""linha""><button onclick=""atualizarEstado()"">Atualizar</button> <span>(atualiza sozinho a cada 5 s)</span></div>
<pre id=""pEstado""></pre></section>

<section id=""processos""><h2>Programas abertos</h2>
<div class=""linha""><button onclick=""chamar('GET','/api/processos',null,'pProc')"">Listar</button>
<button onclick=""chamar('GET','/api/processos/ultimo',null,'pProc')"">Último resultado</button></div>
<div class=""linha""><input id=""procNomes"" size=""40"" placeholder=""nomes separados por vírgula (ex.: chrome, steam)"">
<button onclick=""encerrar()"">Encerrar</button></div>
<pre id=""pProc""></pre></section>

<section id=""certificados""><h2>Certificados</h2>
<div class=""linha""><button onclick=""chamar('GET','/api/certificados',null,'pCert')"">Listar</button></div>
<div class=""linha""><input type=""file"" id=""certArq""><input type=""password"" id=""certSenha"" placeholder=""senha"">
<label><input type=""checkbox"" id=""certMaq""> máquina toda</label>
<button onclick=""certificado('espiar')"">Espiar</button><button onclick=""certificado('instalar')"">Instalar</button></div>
<pre id=""pCert""></pre></section>

<section id=""estresse""><h2>Teste de estresse</h2>
<div class=""linha""><select id=""estTipo""><option value=""cpu"">cpu</option><option value=""memoria"">memoria</option><option value=""gpu"">gpu</option></select>
<label>segundos <input type=""number"" id=""estSeg"" value=""60"" min=""1"" style=""width:80px""></label>
<label>intensidade <input type=""number"" id=""estInt"" value=""100"" min=""1"" max=""100"" style=""width:70px""></label></div>
<div class=""linha""><button onclick=""iniciarEstresse()"">Iniciar</button>
<button onclick=""chamar('POST','/api/estresse/parar',{},'pEst')"">Parar</button>
<button onclick=""chamar('GET','/api/estresse',null,'pEst')"">Estado</button></div>
<pre id=""pEst""></pre></section>

<section id=""tarefa""><h2>Ferramenta em execução</h2>
<div class=""linha""><button onclick=""verTarefa()"">Atualizar</button>
<button onclick=""chamar('POST','/api/tarefa/cancelar',{},'pTarefa')"">Cancelar</button></div>
<pre id=""pTarefa""></pre></section>

<section id=""office""><h2>Office</h2>
<div class=""linha""><button onclick=""tarefa('/api/office/listar',{},'pOffice')"">Listar edições</button></div>
<div class=""linha""><input id=""offId"" placeholder=""id (ex.: hb2024)"" size=""14""><input id=""offIdioma"" value=""pt-br"" size=""8"">
<label><input type=""checkbox"" id=""off32""> 32 bits</label>
<button onclick=""tarefa('/api/office/instalar',{id:valor('offId'),idioma:valor('offIdioma'),bits32:marcado('off32')},'pOffice')"">Instalar</button></div>
<pre id=""pOffice""></pre></section>

<section id=""padroes""><h2>Programas padrão</h2>
<div class=""linha""><button onclick=""tarefa('/api/padroes/listar',{},'pPadr')"">Listar</button>
<button onclick=""tarefa('/api/padroes/tela',{},'pPadr')"">Abrir tela do Windows</button></div>
<div class=""linha""><input id=""padId"" placeholder=""tipo (ex.: pdf)"" size=""12""><input id=""padProg"" placeholder=""progId"" size=""28"">
<button onclick=""tarefa('/api/padroes/definir',{id:valor('padId'),progId:valor('padProg')},'pPadr')"">Definir</button></div>
<pre id=""pPadr""></pre></section>

<section id=""servicos""><h2>Serviços que falham</h2>
<div class=""linha""><span>(o diagnóstico está em Estado, em ""servicos"")</span></div>
<div class=""linha""><input id=""srvInterno"" placeholder=""nome interno do serviço"" size=""28"">
<button onclick=""servico('desativar')"">Desativar</button><button onclick=""servico('atrasar')"">Atrasar</button><button onclick=""servico('restaurar')"">Restaurar</button></div>
<pre id=""pSrv""></pre></section>

<section id=""raiox""><h2>Modo Gamer</h2>
<div class=""linha""><button onclick=""tarefa('/api/gamer/raiox',{},'pGamer')"">Raio-X da memória</button>
<button onclick=""tarefa('/api/gamer/aplicar',{},'pGamer')"">Aplicar perfil</button>
<button onclick=""tarefa('/api/gamer/reverter',{},'pGamer')"">Reverter</button></div>
<pre id=""pGamer""></pre></section>

<section id=""bancada""><h2>Bancada da placa de vídeo</h2>
<div class=""linha""><button onclick=""chamar('POST','/api/bancada-gpu',{},'pBanc')"">Medir</button>
<button onclick=""chamar('GET','/api/bancada-gpu',null,'pBanc')"">Resultado</button></div>
<pre id=""pBanc""></pre></section>

<section id=""arquivos""><h2>Arquivos</h2>
<div class=""linha""><input id=""arqCaminho"" size=""50"" placeholder=""caminho (vazio = unidades e atalhos)"">
<button onclick=""chamar('GET','/api/arquivos?caminho='+encodeURIComponent(valor('arqCaminho')),null,'pArq')"">Listar</button></div>
<pre id=""pArq""></pre></section>

<section id=""admin""><h2>Administrador</h2>
<div class=""linha""><button onclick=""chamar('POST','/api/elevar',{},'pAdm')"">Reabrir como administrador</button></div>
<pre id=""pAdm""></pre></section>
</main>
<script>
function valor(id){ return document.getElementById(id).value.trim(); }
function marcado(id){ return document.getElementById(id).checked; }
function mostrar(alvoPre, x){
  var el = document.getElementById(alvoPre);
  if(el) el.textContent = (typeof x === 'string') ? x : JSON.stringify(x, null, 2);
}
function chamar(metodo, caminho, corpo, alvoPre){
  var op = {method: metodo, headers: {}};
  if(metodo !== 'GET'){ op.headers['Content-Type'] = 'application/json'; op.body = JSON.stringify(corpo || {}); }
  return fetch(caminho, op)
    .then(function(r){ return r.text().then(function(t){
      var j; try{ j = JSON.parse(t); }catch(e){ j = {ok:false, status:r.status, texto:t}; }
      mostrar(alvoPre, j); return j; }); })
    .catch(function(e){ var j = {ok:false, erro:'falha de rede: ' + e}; mostrar(alvoPre, j); return j; });
}

function atualizarEstado(){ chamar('GET', '/api/estado', null, 'pEstado'); }
atualizarEstado();
setInterval(atualizarEstado, 5000);

var vigia = null;
function verTarefa(){
  return chamar('GET', '/api/tarefa', null, 'pTarefa').then(function(j){
    if(j && j.rodando){ if(!vigia) vigia = setTimeout(function(){ vigia = null; verTarefa(); }, 2000); }
    return j;
  });
}
function tarefa(caminho, corpo, alvoPre){
  chamar('POST', caminho, corpo, alvoPre).then(function(j){
    if(j && j.ok){ document.getElementById('tarefa').scrollIntoView({behavior:'smooth'}); verTarefa(); }
  });
}
function servico(acao){ tarefa('/api/servicos/' + acao, {interno: valor('srvInterno')}, 'pSrv'); }

function encerrar(){
  var nomes = valor('procNomes').split(',').map(function(s){ return s.trim(); }).filter(function(s){ return s; });
  if(!nomes.length){ mostrar('pProc', {ok:false, erro:'informe ao menos um nome'}); return; }
  if(!confirm('Encerrar: ' + nomes.join(', ') + '?')) return;
  chamar('POST', '/api/processos/encerrar', {nomes:nomes, confirmacao:'ENCERRAR'}, 'pProc');
}

function certificado(acao){
  var f = document.getElementById('certArq').files[0];
  if(!f){ mostrar('pCert', {ok:false, erro:'escolha um arquivo'}); return; }
  var leitor = new FileReader();
  leitor.onload = function(){
    var url = String(leitor.result), b64 = url.substring(url.indexOf(',') + 1);
    chamar('POST', '/api/certificados/' + acao,
      {arquivo:b64, senha:document.getElementById('certSenha').value, maquinaToda:marcado('certMaq')}, 'pCert');
  };
  leitor.onerror = function(){ mostrar('pCert', {ok:false, erro:'não foi possível ler o arquivo'}); };
  leitor.readAsDataURL(f);
}

function iniciarEstresse(){
  var tipo = document.getElementById('estTipo').value;
  var corpo = {tipo:tipo, segundos:parseInt(valor('estSeg'),10) || 60, intensidade:parseInt(valor('estInt'),10) || 100};
  var janela = tipo === 'gpu' ? window.open('', '_blank') : null;
  chamar('POST', '/api/estresse/iniciar', corpo, 'pEst').then(function(j){
    if(tipo === 'gpu' && j && j.ok){
      if(janela) janela.location = '/bancada-gpu?n=estresse&w=1920&h=1080';
      else window.open('/bancada-gpu?n=estresse&w=1920&h=1080');
    } else if(janela) janela.close();
  });
}
verTarefa();
if(location.hash){ var alvo = document.getElementById(location.hash.substring(1)); if(alvo) alvo.scrollIntoView(); }
</script>
</body></html>";
    }
}
