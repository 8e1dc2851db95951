// Playback window helper, run before every page it shows. The exported tour's own viewer
// (viewer/viewer.js) plays the tour, so the window asks nothing more of it.
