namespace QuabeLor.Core.Updates
{
    /// <summary>
    /// An application available to an establishment, listed in PedidosEstablecimento.Aplicacoes.
    /// </summary>
    public class WSAplicacaoDisponivel
    {
    }
}
