/*
 * Checks, in one sequence, how MidiLayerManager moves notes, clones layers, lets solo and
 * isEnabled decide GetAllEnabledLayers, and picks the selected layer after deletes.
 */
using DAWCito.Data;
using DAWCito.PianoRoll;
using Xunit;

namespace DAWCito.Tests
{
    public class MidiLayerManagerTests
    {
        [Fact]
        public void LayersCloneDeleteAndPlayAsSoloAndMuteSay()
        {
            MidiLayerManager manager = new MidiLayerManager();
            MidiLayerData first = manager.GetSelectedLayer();
            manager.AddNoteToSelectedLayer(new LayerMidiNoteData { noteId = 1, startBeat = 1f, pitch = 60 });
            Assert.True(manager.MoveNoteInSelectedLayer(1, -2f, 62));
            // Start 1 moved by -2 lands at 0, not -1, so the move stops at beat zero.
            Assert.Equal(0f, first.notes[0].startBeat);

            MidiLayerData clone = manager.CloneLayer(first.layerId);
            Assert.Equal("Layer 2 Copy", clone.layerName);
            Assert.Single(clone.notes);
            // The clone holds copied notes, not shared ones.
            Assert.NotSame(first.notes[0], clone.notes[0]);
            Assert.Same(clone, manager.GetSelectedLayer());

            clone.solo = true;
            Assert.Equal(new[] { clone }, manager.GetAllEnabledLayers());
            clone.isEnabled = false;
            Assert.Equal(new[] { first }, manager.GetAllEnabledLayers());

            Assert.True(manager.DeleteLayer(clone.layerId));
            Assert.Same(first, manager.GetSelectedLayer());
            Assert.True(manager.DeleteLayer(first.layerId));
            Assert.Single(manager.Layers);
            // Deleting the last layer leaves a new "Layer 3", so the manager still has one layer
            // and numbering carries on.
            Assert.Equal("Layer 3", manager.GetSelectedLayer().layerName);
        }
    }
}
