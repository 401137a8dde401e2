using System;
using System.Collections.Generic;
using Rendario.Applications.Perseus.Base.Interfaces;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Project;


namespace Rendario.Applications.Perseus.Plugin.XT.Manager
{
    public class XtAcquistionJobBase : IAcquisitionJob
    {
        /// <summary>
        /// Each job gets a new identity when created, and it never changes afterwards.
        /// </summary>
        private Guid guid = Guid.NewGuid();

        public Guid TileLayerGuid { get; set; }

        public string DisplayName { get; set; }
        
        public Guid Guid
        {
            get { return this.guid; }
        }

        /// <summary>
        /// Every acquisition job needs the microscope, so jobs of this kind cannot run while the
        /// microscope is busy with another job.
        /// </summary>
        public bool UsesMicroscope
        {
            get { return true; }
        }

        public long DataSpaceNeeded { get; set; }
    }

    public class XtTileSetAcquistionJob : XtAcquistionJobBase, IAcquisitionJob
    {
    }

    public class XtPreviewTileJob : XtAcquistionJobBase, ITilePreviewJob
    {
        /// <summary>
        /// this is the list of contiguos tiles that constitute this preview
        /// </summary>
        public IList<System.Drawing.Point> Tiles { get; set; }
    }

    public class XtPreviewJob :  IPreviewJob
    {
        /// <summary>
        /// A new identity per preview job, fixed for the job's life.
        /// </summary>
        private Guid guid = Guid.NewGuid();
 
        /// <summary>
        /// this is the desired position of the preview.
        /// it is OPTIONAL -- if specified, the JobEngine will move the stage to that position
        ///  before acquiring the images.
        /// It may be null, in which case it will use the current position.
        /// </summary>
        public Position? StagePosition { get; set; }


        public XtAcquisitionParameters AcquisitionParameters { get; set; }    


        #region IPreviewJob Members

        public string DisplayName
        {
            get { return "Preview"; }
        }

        public Guid Guid
        {
            get { return this.guid; }
        }

        public bool UsesMicroscope
        {
            get { return true; }
        }

        /// <summary>
        /// Nothing in this class sets this value, so it stays zero.
        /// </summary>
        public long DataSpaceNeeded { get; private set; }
        #endregion
    }
}
