// Stand-in for the player SWF transformation Java tool (playerSWFTransformation.jar), which
// cannot be had here. It injects the map's XML into the player SWF as a DefineBinaryData tag
// and reports its status as the tool does: on standard output, or over a socket when a port
// is given.
import java.io.ByteArrayInputStream;
import java.io.ByteArrayOutputStream;
import java.io.IOException;
import java.io.OutputStream;
import java.net.InetAddress;
import java.net.Socket;
import java.nio.ByteBuffer;
import java.nio.ByteOrder;
import java.nio.charset.StandardCharsets;
import java.nio.file.Files;
import java.nio.file.Path;
import java.nio.file.Paths;
import java.util.Arrays;
import java.util.zip.DeflaterOutputStream;
import java.util.zip.InflaterInputStream;

public class PlayerSwfTransformation {
    static final String COMPLETED = "Player SWF Transformation Completed";
    static final String FAILED = "Player SWF Transformation Failed: ";
    static final int DEFINE_BINARY_DATA = 87;

    /**
     * Arguments: raw SWF, XML to inject, output SWF, True|False, culture name, [port].
     * The culture name may be empty and then is no argument at all, so the port is
     * known by being the last argument and a number, not by the argument count.
     */
    public static void main(String[] args) throws IOException {
        String last = args[args.length - 1];
        boolean hasPort = args.length > 4 && last.matches("\\d+");
        String status = transform(Paths.get(args[0]), Paths.get(args[1]), Paths.get(args[2]));
        if (!hasPort) {
            System.out.println(status);
            return;
        }
        IOException refused = null;
        for (InetAddress address : InetAddress.getAllByName("localhost")) {
            try (Socket socket = new Socket(address, Integer.parseInt(last))) {
                socket.getOutputStream().write(status.getBytes(StandardCharsets.US_ASCII));
                return;
            } catch (IOException e) {
                refused = e;
            }
        }
        throw refused;
    }

    static String transform(Path raw, Path xml, Path output) {
        byte[] swf;
        byte[] data;
        try {
            swf = Files.readAllBytes(raw);
        } catch (IOException e) {
            return FAILED + "cannot read " + raw;
        }
        try {
            data = Files.readAllBytes(xml);
        } catch (IOException e) {
            return FAILED + "cannot read " + xml;
        }
        if (swf.length < 8 || (swf[0] != 'F' && swf[0] != 'C') || swf[1] != 'W' || swf[2] != 'S') {
            return FAILED + "not a SWF file " + raw;
        }
        boolean compressed = swf[0] == 'C';
        byte[] body;
        try {
            body = compressed
                ? new InflaterInputStream(new ByteArrayInputStream(swf, 8, swf.length - 8)).readAllBytes()
                : Arrays.copyOfRange(swf, 8, swf.length);
        } catch (IOException e) {
            return FAILED + "not a SWF file " + raw;
        }
        // The movie ends with an End tag, two zero bytes; the new tag goes just before it.
        int end = body.length - 2;
        if (end < 0 || body[end] != 0 || body[end + 1] != 0) {
            return FAILED + "not a SWF file " + raw;
        }
        // Long tag header (code, then length 0x3F and a 32-bit length), the character id,
        // 32 reserved bits, then the XML's bytes.
        ByteBuffer tag = ByteBuffer.allocate(6 + 6 + data.length).order(ByteOrder.LITTLE_ENDIAN);
        tag.putShort((short) (DEFINE_BINARY_DATA << 6 | 0x3F)).putInt(6 + data.length);
        tag.putShort((short) 0xFFFF).putInt(0).put(data);

        ByteArrayOutputStream movie = new ByteArrayOutputStream();
        movie.write(body, 0, end);
        movie.write(tag.array(), 0, tag.capacity());
        movie.write(body, end, 2);
        byte[] newBody = movie.toByteArray();

        ByteBuffer header = ByteBuffer.allocate(8).order(ByteOrder.LITTLE_ENDIAN);
        header.put(swf, 0, 4).putInt(8 + newBody.length);
        try (OutputStream file = Files.newOutputStream(output)) {
            file.write(header.array());
            OutputStream out = compressed ? new DeflaterOutputStream(file) : file;
            out.write(newBody);
            out.close();
        } catch (IOException e) {
            return FAILED + "cannot write " + output;
        }
        return COMPLETED;
    }
}
