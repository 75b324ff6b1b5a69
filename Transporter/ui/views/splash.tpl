<h1>Transporter</h1>
<p>Starting, since {started}.</p>
