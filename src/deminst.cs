/*
 * Declares part of deminst, a BllDisposable subclass whose parameterless constructor adds no setup
 * of its own.
 */
using BLL;
using Oracle.ManagedDataAccess.Client;

namespace dematInstructions
{
    public partial class deminst : BLL.BllDisposable
    {
        public deminst()
        {

        }
    }
}
