/* Stand-in for the native encoder library, which is not rebuilt here: only DestroyPgsEncoder, the
 * one function Module1 binds to. The real one tears down an encoder's members before Module1
 * releases its 196-byte block; this one has no members to tear down and clears the block. */
#include <string.h>

void DestroyPgsEncoder(void *encoder)
{
    memset(encoder, 0, 196);
}
