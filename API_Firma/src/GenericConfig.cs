/*
 * Holds the output-path rule that callers read through a run's configuration.
 */
namespace Org.Melrotor.MelrotorSign.API_Firma
{
    public class GenericConfig
    {
        public ModoDeSalida modoDeSalida = new ModoDeSalida();
    }
}
