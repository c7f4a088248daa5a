// Stand-in da biblioteca Funcoes do integrador SistemaVisual-Beltaro, que não está disponível:
// só o membro que a plugin chama.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Funcoes
{
    public static class FunGenericas
    {
        /// <summary>
        /// Retorna o complemento "nome" da empresa no Configurador.xml do diretório do programa; "" quando não há.
        /// </summary>
        public static string BuscaComplementosConfigurador(string cpfCnpj, string nome)
        {
            XDocument configurador = XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Configurador.xml"));
            XElement complemento = configurador.Root.Elements("Empresa")
                .Where(e => (string)e.Attribute("CpfCnpj") == cpfCnpj)
                .Elements(nome).FirstOrDefault();

            return complemento == null ? "" : complemento.Value;
        }
    }
}
