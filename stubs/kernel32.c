/* Stand-in for the job-object calls of Windows' kernel32.dll that Urban Rotor makes, built as libkernel32.so
   off Windows. It hands out a new handle for each job and accepts the limits and the process for a live handle,
   but enforces nothing: off Windows the engine ends itself once its parent has ended. */
#include <stdint.h>

static unsigned char live[256];

static int is_live(intptr_t handle) { return handle > 0 && handle <= 256 && live[handle - 1]; }

intptr_t CreateJobObject(void *attributes, const uint16_t *name) {
  for (int i = 0; i < 256; i++) if (!live[i]) { live[i] = 1; return i + 1; }
  return 0;
}

int SetInformationJobObject(intptr_t job, int infoClass, void *info, unsigned length) { return is_live(job); }

int AssignProcessToJobObject(intptr_t job, intptr_t process) { return is_live(job); }

int CloseHandle(intptr_t handle) {
  if (!is_live(handle)) return 0;
  live[handle - 1] = 0;
  return 1;
}
