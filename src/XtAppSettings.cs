/*
 * Holds the plugin's persisted application settings and reports changes through
 * INotifyPropertyChanged. Each scalar property raises an event named after itself, but only when
 * the new value differs from the stored one. Adding, removing or replacing preview settings, or
 * changing a property of one of them, is reported as "PreviewSettings", and changes to the GDI
 * entry list are reported under their own name. Initialize attaches these collection handlers and
 * must run both after construction and after deserialization, since the serializer fills the
 * fields without calling the constructor.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace Rendario.Applications.Perseus.Plugin.XT.Manager
{
  /// <summary>
  /// IsReference = true makes the data contract serializer write an object that occurs several
  /// times in the graph once and refer to it by id after that.
  /// </summary>
  [Serializable]
  [DataContract(IsReference = true)]
  public class XtAppSettings : INotifyPropertyChanged
  {
    /// <summary>
    /// Listeners are not serialized, so a deserialized instance starts with none.
    /// </summary>
    [NonSerialized]
    private PropertyChangedEventHandler propertyChanged;

    /// <summary>
    /// The constructor leaves this null, so null is a third state beside true and false.
    /// </summary>
    [DataMember]
    private bool? navCamIsExternal;

    [DataMember]
    private bool canChangeLensMode;

    [DataMember]
    private bool turnOffBeamsWhenDone;

    [DataMember]
    private bool microscopeSleepWhenDone;

    [DataMember]
    private bool retractDetectorsWhenDone;

    [DataMember]
    private bool pumpWhenDone;

    [DataMember]
    private bool workingDistanceUseDegauss;

    [DataMember]
    private float stageSettleDelay;

    [DataMember]
    private TimeSpan criticalTileAcquisitionTime;

    [DataMember]
    private bool displayCriticalAcquisitionTimeWarning;

    /// <summary>
    /// The defaults go through the setters, but no handler can be attached yet, so these
    /// assignments notify no one. Both collections must exist before Initialize, which subscribes
    /// to them.
    /// </summary>
    public XtAppSettings()
    {
      CanChangeLensMode = false;
      TurnOffBeamsWhenDone = false;
      MicroscopeSleepWhenDone = false;
      RetractDetectorsWhenDone = false;
      PumpWhenDone = false;
      WorkingDistanceUseDegauss = false;
      StageSettleDelay = 0.0f;
      CriticalTileAcquisitionTime = TimeSpan.FromMinutes(10);
      DisplayCriticalAcquisitionTimeWarning = true;

      PreviewSettings = new ObservableCollection<XtAcquisitionParameters>();
      GdiEntries = new ObservableCollection<GdiEntry>();

      Initialize();
    }

    /// <summary>
    /// DataContractSerializer builds the object without running the constructor, so the handlers
    /// have to be attached here. Both collections must be non-null by then.
    /// </summary>
    [OnDeserialized]
    private void OnDeserialized(StreamingContext context)
    {
      Initialize();
    }

    /// <summary>
    /// Handlers attach to the collection instances held at this moment; a collection assigned to
    /// either property later is not watched. Running this twice on the same instances would attach
    /// every handler twice.
    /// </summary>
    private void Initialize()
    {
      GdiEntries.CollectionChanged += gdiEntries_CollectionChanged;
      PreviewSettings.CollectionChanged += PreviewSettings_CollectionChanged;
      foreach (var acquisitionParameter in PreviewSettings)
      {
        acquisitionParameter.PropertyChanged += PreviewSettings_PropertyChanged;
      }
    }

    private void PreviewSettings_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
      OnPropertyChanged("PreviewSettings");

      // Add and Replace hook new items; Remove and Replace unhook the old ones. A Reset has no
      // old items to unhook.
      if (e.OldItems != null)
      {
        foreach (var acquisitionParameter in e.OldItems)
        {
          (acquisitionParameter as XtAcquisitionParameters).PropertyChanged -= PreviewSettings_PropertyChanged;
        }
      }

      // Move and Reset change no subscriptions here; for Move the same items stay in the
      // collection.
      switch (e.Action)
      {
        case NotifyCollectionChangedAction.Replace:
        case NotifyCollectionChangedAction.Add:
          foreach (var acquisitionParameter in e.NewItems)
          {
            (acquisitionParameter as XtAcquisitionParameters).PropertyChanged += PreviewSettings_PropertyChanged;
          }
          break;
      }
    }

    private void PreviewSettings_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      OnPropertyChanged("PreviewSettings");
    }

    private void gdiEntries_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
      OnPropertyChanged("TileSetTemplate.GdiEntries");
    }

    #region INotifyPropertyChanged Members

    /// <summary>
    /// Lock-free add: build the combined delegate from the value read, and store it only if the
    /// field still holds that value; otherwise CompareExchange returns the newer value and the loop
    /// retries. Example: thread 1 reads A and builds A+B, thread 2 stores A+C first; thread 1's
    /// exchange fails and its retry stores A+C+B.
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged
    {
      add
      {
        PropertyChangedEventHandler handler;
        var oldHandler = propertyChanged;

        do
        {
          handler = oldHandler;
          oldHandler = System.Threading.Interlocked
            .CompareExchange(ref propertyChanged, (PropertyChangedEventHandler)System.Delegate.Combine(handler, value), handler);
        } while (oldHandler != handler);
      }
      // Removing a handler that is not subscribed returns the same delegate, so the exchange
      // succeeds at once and the field is unchanged.
      remove
      {
        PropertyChangedEventHandler handler;
        var oldHandler = propertyChanged;

        do
        {
          handler = oldHandler;
          oldHandler = System.Threading.Interlocked
            .CompareExchange(ref propertyChanged, (PropertyChangedEventHandler)System.Delegate.Remove(handler, value), handler);
        } while (oldHandler != handler);
      }
    }

    /// <summary>
    /// The local copy means an unsubscribe on another thread between the null check and the call
    /// cannot leave a null delegate to invoke.
    /// </summary>
    private void OnPropertyChanged(string propertyName)
    {
      var handler = propertyChanged;
      if (handler != null)
      {
        handler(this, new PropertyChangedEventArgs(propertyName));
      }
    }

    #endregion

    /// <summary>
    /// Lifted comparison on bool?: going from null to false counts as a change.
    /// </summary>
    public bool? NavCamIsExternal
    {
      get
      {
        return navCamIsExternal;
      }

      set
      {
        if (navCamIsExternal != value)
        {
          navCamIsExternal = value;
          OnPropertyChanged("NavCamIsExternal");
        }
      }
    }

    public bool CanChangeLensMode
    {
      get
      {
        return canChangeLensMode;
      }
      set
      {
        if (canChangeLensMode != value)
        {
          canChangeLensMode = value;
          OnPropertyChanged("CanChangeLensMode");
        }
      }
    }

    public bool TurnOffBeamsWhenDone
    {
      get
      {
        return turnOffBeamsWhenDone;
      }
      set
      {
        if (turnOffBeamsWhenDone != value)
        {
          turnOffBeamsWhenDone = value;
          OnPropertyChanged("TurnOffBeamsWhenDone");
        }
      }
    }

    public bool MicroscopeSleepWhenDone
    {
      get
      {
        return microscopeSleepWhenDone;
      }
      set
      {
        if (microscopeSleepWhenDone != value)
        {
          microscopeSleepWhenDone = value;
          OnPropertyChanged("MicroscopeSleepWhenDone");
        }
      }
    }

    public bool RetractDetectorsWhenDone
    {
      get
      {
        return retractDetectorsWhenDone;
      }
      set
      {
        if (retractDetectorsWhenDone != value)
        {
          retractDetectorsWhenDone = value;
          OnPropertyChanged("RetractDetectorsWhenDone");
        }
      }
    }

    public bool PumpWhenDone
    {
      get
      {
        return pumpWhenDone;
      }
      set
      {
        if (pumpWhenDone != value)
        {
          pumpWhenDone = value;
          OnPropertyChanged("PumpWhenDone");
        }
      }
    }

    public bool WorkingDistanceUseDegauss
    {
      get
      {
        return workingDistanceUseDegauss;
      }
      set
      {
        if (workingDistanceUseDegauss != value)
        {
          workingDistanceUseDegauss = value;
          OnPropertyChanged("WorkingDistanceUseDegauss");
        }
      }
    }

    /// <summary>
    /// Assigning NaN over NaN still raises the event, because NaN never equals itself.
    /// </summary>
    public float StageSettleDelay
    {
      get
      {
        return stageSettleDelay;
      }
      set
      {
        if (stageSettleDelay != value)
        {
          stageSettleDelay = value;
          OnPropertyChanged("StageSettleDelay");
        }
      }
    }

    public TimeSpan CriticalTileAcquisitionTime
    {
      get
      {
        return criticalTileAcquisitionTime;
      }
      set
      {
        if (criticalTileAcquisitionTime != value)
        {
          criticalTileAcquisitionTime = value;
          OnPropertyChanged("CriticalTileAcquisitionTime");
        }
      }
    }

    public bool DisplayCriticalAcquisitionTimeWarning
    {
      get
      {
        return displayCriticalAcquisitionTimeWarning;
      }
      set
      {
        if (displayCriticalAcquisitionTimeWarning != value)
        {
          displayCriticalAcquisitionTimeWarning = value;
          OnPropertyChanged("DisplayCriticalAcquisitionTimeWarning");
        }
      }
    }

    [DataMember]
    public ObservableCollection<XtAcquisitionParameters> PreviewSettings { get; set; }

    [DataMember]
    public ObservableCollection<GdiEntry> GdiEntries { get; set; }

    /// <summary>
    /// Adding to GdiEntries fires its CollectionChanged, so this also notifies listeners. Nothing
    /// stops two entries with the same path and name.
    /// </summary>
    public GdiEntry Add(string assemblyPath, string name)
    {
      var newEntry = new GdiEntry()
      {
        AssemblyPath = assemblyPath,
        Name = name
      };

      GdiEntries.Add(newEntry);

      return newEntry;
    }
  }

  /// <summary>
  /// Raises no notifications itself, so edits to an entry already in the list are not reported.
  /// </summary>
  [Serializable]
  [DataContract(IsReference = true)]
  public class GdiEntry
  {
    [DataMember]
    public string AssemblyPath { get; set; }
    [DataMember]
    public string Name { get; set; }
  }
}
