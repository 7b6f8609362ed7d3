/*
 * Plain data holders with no logic. PedidosEstablecimento bundles lists of Update entries, each an
 * application id with a Version, together with RemoteQuery records, RemoteTask records and
 * Aplicacoes.
 */
using System;
using System.Collections.Generic;

namespace Updates.Common
{
    public class PedidosEstablecimento
    {
        /// <summary>
        /// The constructor creates three of the lists so they start empty rather than null.
        /// Aplicacoes is not initialised here and stays null until something assigns it.
        /// </summary>
        public PedidosEstablecimento()
        {
            Pedidos = new List<Update>();
            Queries = new List<RemoteQuery>();
            Tasks = new List<RemoteTask>();
        }

        public List<Update> Pedidos { get; set; }

        public List<RemoteQuery> Queries { get; set; }

        public List<RemoteTask> Tasks { get; set; }
        public List<QuabeLor.Core.Updates.WSAplicacaoDisponivel> Aplicacoes { get; set; }

    }
  
    public class RemoteTask
    {
        public long ID { get; set; }

        public string Classe { get; set; }

        public string Metodo { get; set; }

        public string Parametros { get; set; }

        public string Versao { get; set; }

        public long TaskEstabelecimentoID { get; set; }
    }

    public class RemoteQuery
    {
        public long ID { get; set; }

        public string Name { get; set; }

        public bool Update { get; set; }

        public long QueryEstabelecimentoID { get; set; }
    }

    public class Update
    {
        public string AplicacaoID { get; set; }

        public Version Versao { get; set; }
    }
}
