/* Stand-in for the part of the D3D11 device that Unity and native plug-ins share: the render
 * targets Unity has bound on the immediate context. The Unity stand-in binds them before each
 * plug-in event; the native stand-in reads them as a plug-in reads OMGetRenderTargets. */
#define EXPORT __attribute__((visibility("default")))

static void *boundColor, *boundDepth;

EXPORT void D3D11StandIn_BindTargets(void *color, void *depth) { boundColor = color; boundDepth = depth; }
EXPORT void D3D11StandIn_GetTargets(void **color, void **depth) { *color = boundColor; *depth = boundDepth; }
