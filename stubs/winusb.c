/*
 * Stand-in for a WinUSB device, the WinUSB driver (winusb.dll) and the two kernel32
 * calls that the library makes, for machines that have none of them. It is not the
 * real driver: the "device" is a file path, normally a FIFO made with mkfifo, which
 * echoes what is written to it. Mono reaches this library through the dllmap in
 * DASLib.dll.config beside DASLib.dll.
 *
 * The device has one interface, alternate setting 0, with bulk IN 0x81 and bulk OUT
 * 0x02. With WINUSB_STUB_INTERRUPT_OUT set in the environment it also has interrupt
 * OUT 0x03, which puts the library in its hybrid bulk/interrupt mode. A path that opens
 * but is not a FIFO is no WinUSB device: WinUsb_Initialize refuses it.
 */
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdlib.h>
#include <unistd.h>
#include <sys/stat.h>

enum { PIPE_BULK = 2, PIPE_INTERRUPT = 3 };    /* WinUsbDevice.USBD_PIPE_TYPE */

typedef struct {
    int32_t PipeType;
    uint8_t PipeId;
    uint16_t MaximumPacketSize;
    uint8_t Interval;
} WINUSB_PIPE_INFORMATION;

typedef struct {
    uint8_t bLength, bDescriptorType, bInterfaceNumber, bAlternateSetting, bNumEndpoints,
        bInterfaceClass, bInterfaceSubClass, bInterfaceProtocol, iInterface;
} USB_INTERFACE_DESCRIPTOR;

static const WINUSB_PIPE_INFORMATION pipes[] = {
    { PIPE_BULK, 0x81, 64, 0 },
    { PIPE_BULK, 0x02, 64, 0 },
    { PIPE_INTERRUPT, 0x03, 64, 1 },
};

static int pipe_count(void)
{
    return getenv("WINUSB_STUB_INTERRUPT_OUT") ? 3 : 2;
}

/* A pipe that the device describes, with the direction bit of the transfer. */
static int has_pipe(uint8_t id, uint8_t direction_in)
{
    for (int i = 0; i < pipe_count(); i++)
        if (pipes[i].PipeId == id && (id & 0x80) == direction_in)
            return 1;
    errno = EINVAL;
    return 0;
}

intptr_t CreateFile(const char *name, uint32_t access, int32_t share, void *security,
                    int32_t disposition, int32_t flags, int32_t template_file)
{
    return open(name, O_RDWR);
}

int GetLastError(void)
{
    return errno;
}

int WinUsb_Initialize(intptr_t device, intptr_t *interface_handle)
{
    struct stat st;
    if (fstat((int)device, &st) != 0)
        return 0;
    if (!S_ISFIFO(st.st_mode)) {
        errno = ENODEV;
        return 0;
    }
    int fd = dup((int)device);
    if (fd < 0)
        return 0;
    *interface_handle = fd;
    return 1;
}

int WinUsb_Free(intptr_t interface_handle)
{
    return close((int)interface_handle) == 0;
}

int WinUsb_QueryInterfaceSettings(intptr_t interface_handle, uint8_t alternate,
                                  USB_INTERFACE_DESCRIPTOR *descriptor)
{
    if (alternate != 0) {
        errno = EINVAL;
        return 0;
    }
    USB_INTERFACE_DESCRIPTOR d = { 9, 4, 0, 0, (uint8_t)pipe_count(), 0xFF, 0, 0, 0 };
    *descriptor = d;
    return 1;
}

int WinUsb_QueryPipe(intptr_t interface_handle, uint8_t alternate, uint8_t index,
                     WINUSB_PIPE_INFORMATION *info)
{
    if (alternate != 0 || index >= pipe_count()) {
        errno = EINVAL;
        return 0;
    }
    *info = pipes[index];
    return 1;
}

int WinUsb_SetPipePolicy(intptr_t interface_handle, uint8_t pipe, uint32_t policy,
                         uint32_t length, void *value)
{
    return 1;
}

int WinUsb_WritePipe(intptr_t interface_handle, uint8_t pipe, const uint8_t *buffer,
                     uint32_t length, uint32_t *transferred, void *overlapped)
{
    if (!has_pipe(pipe, 0))
        return 0;
    ssize_t n = write((int)interface_handle, buffer, length);
    *transferred = n < 0 ? 0 : (uint32_t)n;
    return n >= 0;
}

int WinUsb_ReadPipe(intptr_t interface_handle, uint8_t pipe, uint8_t *buffer,
                    uint32_t length, uint32_t *transferred, void *overlapped)
{
    if (!has_pipe(pipe, 0x80))
        return 0;
    ssize_t n = read((int)interface_handle, buffer, length);
    *transferred = n < 0 ? 0 : (uint32_t)n;
    return n >= 0;
}
