/*
 * Bundles a fiducial's acquisition parameters with an optional gain offset and supports layering:
 * CreateEmpty gives a blank set, CopyFrom lays another set over it, and CreateCopy joins the two
 * to make a copy.
 */
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Common.Metadata;
using Rendario.Types;
using System;
using System.Runtime.Serialization;

namespace Rendario.Applications.Perseus.Plugin.XT.Manager
{
  [Serializable]
  [DataContract(IsReference = true)]
  public class XtFiducialParameters
  {
    [DataMember]
    public XtAcquisitionParameters AcquisitionParameters { get; set; }

    [DataMember]
    public double? GainOffset { get; set; }

    public XtFiducialParameters()
    {
      AcquisitionParameters = new XtAcquisitionParameters();
    }

    /// <summary>
    /// A null source changes nothing, and a null GainOffset in the source never clears the value
    /// already held.
    /// </summary>
    public void CopyFrom(XtFiducialParameters other)
    {
      if (other != null)
      {
        if (other.GainOffset != null)
        {
          GainOffset = other.GainOffset;
        }

        AcquisitionParameters.CopyFrom(other.AcquisitionParameters);
      }
    }

    public static XtFiducialParameters CreateEmpty()
    {
      var parameters = new XtFiducialParameters();
      parameters.AcquisitionParameters.Clear();
      parameters.GainOffset = null;
      return parameters;
    }

    public XtFiducialParameters CreateCopy()
    {
      var parameters = CreateEmpty();
      parameters.CopyFrom(this);
      return parameters;
    }
  }
}
