/*
 * Hooks the add-in into the TIA Portal project tree. It keeps the TiaPortal it is given, logs
 * create and dispose markers, and yields one AddIn built on that portal.
 */
using System.Collections.Generic;
using MigratorAddIn.Services;
using Siemens.Engineering;
using Siemens.Engineering.AddIn.Menu;

namespace MigratorAddIn
{
    public class AddInProvider : Siemens.Engineering.AddIn.ProjectTreeAddInProvider
    {
        private TiaPortal m_TiaPortal;

        public AddInProvider(TiaPortal tiaPortal)
        {
            m_TiaPortal = tiaPortal;
            AddInLog.Write("PROVIDER-CREATE"); // create marker
        }

        protected override void Dispose(bool disposing)
        {
            AddInLog.Write("PROVIDER-DISPOSE disposing=" + disposing);
            base.Dispose(disposing);
        }

        protected override IEnumerable<ContextMenuAddIn> GetContextMenuAddIns()
        {
            // The iterator runs again on every enumeration, so each enumeration by the host builds
            // a new AddIn.
            yield return new AddIn(m_TiaPortal);
        }
    }
}
