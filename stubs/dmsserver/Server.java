// Stand-in for the DMSServer, the Java host that can't be had here. It prints one line with what
// the starter handed it, then follows one order per start from DMSSERVER_BASE/orders.txt: a
// number ends it with that exit code, "oom" fills the heap until the JVM's own OutOfMemoryError
// handling ends it; without an order it serves the shutdown dialogue on 127.0.0.1:37268.
package de.dmsserver.core;

import java.io.BufferedReader;
import java.io.InputStreamReader;
import java.io.PrintWriter;
import java.lang.management.ManagementFactory;
import java.net.InetAddress;
import java.net.ServerSocket;
import java.net.Socket;
import java.nio.file.Files;
import java.nio.file.Path;
import java.nio.file.Paths;
import java.util.ArrayList;
import java.util.List;

public class Server {

    public static void main(String[] args) throws Exception {
        StringBuilder start = new StringBuilder("DMSServer gestartet:");
        for (String name : new String[] {"SERVERSTARTER", "SERVERSTARTER_VERSION", "DMSSERVER_BASE", "DMSSERVER_REPO",
                "DMSSERVER_OOM_REPORT_DIR", "DMSSERVER_RESTART_REASON"}) {
            start.append(' ').append(name).append('=').append(System.getenv(name));
        }
        System.out.println(start.append(" JVM=").append(ManagementFactory.getRuntimeMXBean().getInputArguments()));

        String order = nextOrder(Paths.get(System.getenv("DMSSERVER_BASE").replace('\\', '/'), "orders.txt"));
        if ("oom".equals(order)) {
            List<long[]> heap = new ArrayList<>();
            while (true) {
                heap.add(new long[1 << 20]);
            }
        }
        if (order != null) {
            System.exit(Integer.parseInt(order));
        }
        serveShutdown(System.getenv("SERVERSTARTER_PASS"));
    }

    /** Takes the first line of the orders file and writes the rest back; null when none is left. */
    private static String nextOrder(Path orders) throws Exception {
        if (!Files.exists(orders)) {
            return null;
        }
        List<String> lines = new ArrayList<>(Files.readAllLines(orders));
        if (lines.isEmpty()) {
            return null;
        }
        String order = lines.remove(0).trim();
        Files.write(orders, lines);
        return order;
    }

    private static void serveShutdown(String pass) throws Exception {
        try (ServerSocket server = new ServerSocket(37268, 5, InetAddress.getByName("127.0.0.1"))) {
            System.out.println("DMSServer wartet auf 127.0.0.1:37268");
            while (true) {
                try (Socket socket = server.accept();
                     BufferedReader in = new BufferedReader(new InputStreamReader(socket.getInputStream()));
                     PrintWriter out = new PrintWriter(socket.getOutputStream(), true)) {
                    out.println("+OK");
                    String user = null;
                    boolean loggedIn = false;
                    String line;
                    while ((line = in.readLine()) != null) {
                        if (line.equals("auth")) {
                            out.println("+OK");
                        } else if (line.startsWith("user ")) {
                            user = line.substring(5);
                        } else if (line.startsWith("pass ")) {
                            loggedIn = "ServerStarter".equals(user) && line.substring(5).equals(pass);
                            out.println(loggedIn ? "+OK" : "-ERR Anmeldung abgelehnt");
                        } else if (line.equals("shutdown") && loggedIn) {
                            out.println("+OK");
                            System.exit(0);
                        } else {
                            out.println("-ERR " + line);
                        }
                    }
                }
            }
        }
    }
}
