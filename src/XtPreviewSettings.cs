/*
 * Keeps a mirror of a source collection of XtAcquisitionParameters, exposed through the interface
 * type IXtAcqusitionParameters. It copies the source once at construction and then applies each
 * change notification to the mirror. The source's handler keeps a reference to this object for as
 * long as the source lives.
 */
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.XT.Interoperability;
using Rendario.Common.Types;
using System;

namespace Rendario.Applications.Perseus.Plugin.XT.Manager
{
    public class XtPreviewSettings : IXtPreviewSettings
    {
        public XtPreviewSettings(ObservableCollection<XtAcquisitionParameters> previewSettings)
        {

            // The mirror is a separate collection, so callers can observe it but it changes only
            // through the source.
            PreviewSettings = new ObservableCollection<IXtAcqusitionParameters>();
            foreach (IXtAcqusitionParameters settings in previewSettings)
                PreviewSettings.Add(settings);


            // The subscription is made after the initial copy. Later changes are applied only on
            // top of the items already copied.
            previewSettings.CollectionChanged += new NotifyCollectionChangedEventHandler(previewSettings_CollectionChanged);

        }

        void previewSettings_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Removals are applied before additions, so a Replace or Move ends with the item
            // present once. A Reset comes from a cleared source and clears the mirror.
            if (e.Action == NotifyCollectionChangedAction.Reset)
                PreviewSettings.Clear();
            // Old items are removed by equality one at a time. With duplicates, only the first
            // match is removed for each old item.
            if (e.OldItems != null)
                foreach (IXtAcqusitionParameters parameter in e.OldItems)
                    PreviewSettings.Remove(parameter);
            if (e.NewItems != null)
                foreach (IXtAcqusitionParameters parameter in e.NewItems)
                    PreviewSettings.Add(parameter);
        }

        public Guid PluginGuid
        {
            get { return PluginGuidHolder.Guid; }
        }

        /// <summary>
        /// The private setter keeps callers from swapping in another collection that the handler
        /// would not update.
        /// </summary>
        public ObservableCollection<IXtAcqusitionParameters> PreviewSettings { get; private set; }
    }
}
