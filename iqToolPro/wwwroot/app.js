// Hands a file to the browser as a download. content is text, or bytes (a Uint8Array from .NET).
window.downloadFile = (name, mime, content) => save(name, new Blob([content], { type: mime }));

// The same for a DotNetStreamReference, which has no size limit on the circuit.
window.downloadFileFromStream = async (name, mime, streamRef) =>
    save(name, new Blob([await streamRef.arrayBuffer()], { type: mime }));

function save(name, blob) {
    const url = URL.createObjectURL(blob);
    const link = document.createElement("a");
    link.href = url;
    link.download = name;
    link.click();
    setTimeout(() => URL.revokeObjectURL(url));
}
