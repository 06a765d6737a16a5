using System.Collections.Generic;

namespace RG.BioAcceso.Logging {
    /// <summary>
    /// The service's log: the BAServiceEvent entries in the order they happened.
    /// </summary>
    public class BAServiceLog : List<BAServiceEvent> {
    }
}
