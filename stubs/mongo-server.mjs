// Stand-in for a MongoDB server: the CongoDB wire-protocol server from @push.rocks/smartmongo, in memory, for the tests and the example.
import { CongoServer } from '@push.rocks/smartmongo/dist_ts/congodb/index.js';

const port = Number(process.env.MONGO_PORT || 27017);
const server = new CongoServer({ port, host: '127.0.0.1' });
await server.start();
console.log(`MongoDB stand-in listening on 127.0.0.1:${port}`);
