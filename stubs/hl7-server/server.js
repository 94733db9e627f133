// Stand-in for the laboratory's HL7 server, on simple-hl7: it listens for MLLP-framed HL7 messages,
// prints each one it receives, a segment a line, and answers with simple-hl7's ACK, accepting
// an ORU^R01 message that holds an OBR segment and rejecting any other.
// Usage: node server.js [port]   (default 2575)
var hl7 = require('simple-hl7');

var port = Number(process.argv[2] || 2575);
var app = hl7.tcp();

app.use(function(req, res, next) {
  console.log(req.msg.log());
  console.log('');

  var accepted = req.type == 'ORU' && req.event == 'R01' && req.msg.getSegment('OBR') != null;
  var msa = res.ack.getSegment('MSA');
  msa.setField(1, accepted ? 'AA' : 'AR');
  msa.addField(accepted ? 'Message accepted' : 'Message rejected');
  res.end();
});

app.start(port);
console.log('HL7 server stand-in listening on port ' + port);
